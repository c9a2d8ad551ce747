/*
 * Keeps the server's license as a document of type "License". GetAsync returns the first such
 * document, or null when none is registered, and SaveAsync writes it back through UpdateAsync.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The registered license, as the single License document.
/// </summary>
internal class LicenseDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public async Task<StoredLicense> GetAsync(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<StoredLicense>(DocumentQuery.All, cancellationToken).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    public Task SaveAsync(StoredLicense license, CancellationToken cancellationToken) => documentDatabase.UpdateAsync(license, cancellationToken);

    void IDocumentDatabase.Configure() => documentDatabase.Configure(DocumentConfiguration.Create<StoredLicense>().SetDocumentType("License"));
}
