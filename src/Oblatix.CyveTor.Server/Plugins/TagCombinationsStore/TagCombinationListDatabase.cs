using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The stored tag combination lists, as TagCombinationList documents (id: the list's id), with a concurrency
/// timestamp.
/// </summary>
public class TagCombinationListDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public async Task<TagCombinationListContent?> GetContentAsync(string id, CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<TagCombinationListContent>(DocumentQuery.All.WithIds(id), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Stores the content under the id. With a <paramref name="sourceTimestamp"/>, the stored list must still have
    /// it (else a DBConcurrencyException); without, the content replaces whatever is stored.
    /// </summary>
    public async Task<TagCombinationListContent> SaveContentAsync(string content, RandomSequence? sourceTimestamp, string id,
        CancellationToken cancellationToken = default)
    {
        var timestamp = sourceTimestamp ?? (await GetContentAsync(id, cancellationToken).ConfigureAwait(false))?.Timestamp;
        var document = new TagCombinationListContent(id, content) { Timestamp = timestamp };
        return timestamp == null
            ? await documentDatabase.CreateAsync(document, cancellationToken).ConfigureAwait(false)
            : await documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the lists of the current tenant: on a server with one tenant, all of them.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default) =>
        documentDatabase.DeleteAsync<TagCombinationListContent>(DocumentQuery.All, cancellationToken);

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<TagCombinationListContent>()
            .SetDocumentType("TagCombinationList")
            .SetComputedId(c => c.Id)
            .SetComputedTimestamp(c => c.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .SetUpdateDocumentMetadata((c, m) => c with
            {
                Timestamp = m.Timestamp == null ? null : RandomSequence.Parse(m.Timestamp),
                UpdatedUtcTime = m.UpdatedUtcTime
            }));
    }
}
