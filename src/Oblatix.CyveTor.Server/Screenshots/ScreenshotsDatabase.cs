/*
 * Keeps one document per user and device that records the device's store folder, its highest
 * sequence number and that screenshot's time. Documents are found by the computed id
 * user/environment or by the user id as owner, both set up in Configure. SaveAsync reads the
 * current document and then writes: the first save creates the store id, and later saves keep it.
 */
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Screenshots;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// The devices' screenshot stores, as Screenshots documents (id: user id/environment id; owner: the user id).
/// </summary>
public class ScreenshotsDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase, IEnvironmentScreenshotsHelper
{
    /// <summary>
    /// The owner is the user id as a string, so this returns every device document of that user.
    /// </summary>
    public async Task<ScreenshotDocument[]> GetByUserAsync(string userId, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.All.WithOwner(userId), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The id query matches at most one document, and SingleOrDefault gives null when there is
    /// none.
    /// </summary>
    public async Task<ScreenshotDocument?> GetAsync(string userId, string environmentId, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.All.WithIds(ScreenshotDocument.CreateId(userId, environmentId)), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Records an uploaded screenshot: the device gets a store id on its first one; the latest sequence and time are kept.
    /// </summary>
    public async Task<ScreenshotDocument> SaveAsync(string userId, string environmentId, DateTimeOffset time, long sequence, CancellationToken cancellationToken)
    {
        var existing = await GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);
        // A new GUID in N form (32 hex digits, no dashes) becomes the store folder id, and later
        // saves never change it. The sequence only grows and the time follows it. With 7 stored at
        // 10:00, saving 5 at 10:05 keeps 7 and 10:00, while saving 7 at 10:05 keeps 7 and takes
        // 10:05, since a tie updates the time.
        var document = existing == null
            ? new ScreenshotDocument(userId, environmentId, Guid.NewGuid().ToString("N"), sequence, time)
            : existing with { Sequence = Math.Max(existing.Sequence, sequence), LastTime = sequence >= existing.Sequence ? time : existing.LastTime };
        // The same call writes both a first save and later changes.
        return await documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(string userId, string environmentId, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync<ScreenshotDocument>(DocumentQuery.All.WithIds(ScreenshotDocument.CreateId(userId, environmentId)), cancellationToken);

    /// <summary>
    /// Reads every document of every user. A device id recorded under several users becomes one
    /// entry in the set.
    /// </summary>
    public async Task<IReadOnlySet<string>> EnvironmentIdsWithScreenshots(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.All, cancellationToken).Select(d => d.EnvironmentId)
            .ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

    void IDocumentDatabase.Configure()
    {
        // The computed id and owner must match CreateId and the owner queries above, or GetAsync
        // and GetByUserAsync would not find documents.
        documentDatabase.Configure(DocumentConfiguration.Create<ScreenshotDocument>()
            .SetDocumentType("Screenshots")
            .SetComputedId(d => ScreenshotDocument.CreateId(d.UserId, d.EnvironmentId))
            .SetComputedOwner(d => d.UserId));
    }
}
