/*
 * Reads, writes and registers a single ServerSettings document in the shared document database.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Settings;

public class LegacyServerSettingsDatabase : IDocumentDatabase
{
  private readonly DocumentDatabase _documentDatabase;

  public LegacyServerSettingsDatabase(DocumentDatabase documentDatabase)
  {
    _documentDatabase = documentDatabase;
  }

  public async Task<ServerSettings?> GetAsync(CancellationToken cancellationToken)
  {
    // SingleOrDefault gives null when no document exists and fails when more than one does.
    var result = await _documentDatabase
      .GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken)
      .SingleOrDefaultAsync(cancellationToken)
      .ConfigureAwait(false);

    return result;
  }

  public async Task UpdateAsync(ServerSettings settings, CancellationToken cancellationToken)
  {
    await _documentDatabase.UpdateAsync(settings, cancellationToken).ConfigureAwait(false);
  }

  void IDocumentDatabase.Configure()
  {
    _documentDatabase.Configure(DocumentConfiguration.Create<ServerSettings>());
  }
}
