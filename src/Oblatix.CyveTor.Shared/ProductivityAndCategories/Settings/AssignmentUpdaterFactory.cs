using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Opens updaters of the stored assignments, kept as ProductivityAssignment documents (id: the formatted key). One
/// updater is open at a time; the next waits until it is disposed.
/// </summary>
public class AssignmentUpdaterFactory(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    private readonly AsyncLock _updateLock = new();

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken = default)
    {
        var updateLock = await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var assignments = await documentDatabase.GetAsync<Assignment>(DocumentQuery.All, cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            return new AssignmentUpdater(documentDatabase, assignments, updateLock);
        }
        catch
        {
            updateLock.Dispose();
            throw;
        }
    }

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<Assignment>()
            .SetDocumentType("ProductivityAssignment")
            .SetComputedId(a => a.Key.Format()));
    }
}
