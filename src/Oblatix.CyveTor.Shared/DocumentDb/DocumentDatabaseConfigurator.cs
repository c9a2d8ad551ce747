/*
 * Calls Configure on each registered document database once per configurator; Interlocked.Exchange
 * lets only the first caller of EnsureConfigured see 0 and do it.
 */
namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Configures every registered <see cref="IDocumentDatabase"/> once.
/// </summary>
public class DocumentDatabaseConfigurator(IEnumerable<IDocumentDatabase> documentDatabases)
{
    private int _configured;

    public void EnsureConfigured()
    {
        if (Interlocked.Exchange(ref _configured, 1) == 0)
        {
            foreach (var documentDatabase in documentDatabases)
            {
                documentDatabase.Configure();
            }
        }
    }
}
