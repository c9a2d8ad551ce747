using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The stored tag combination lists, as TagCombinationList documents (id: the list's id).
/// </summary>
public class TagCombinationListDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    /// <summary>
    /// Deletes the lists of the current tenant: on a server with one tenant, all of them.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default) =>
        documentDatabase.DeleteAsync<TagCombinationListContent>(DocumentQuery.All, cancellationToken);

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<TagCombinationListContent>()
            .SetDocumentType("TagCombinationList")
            .SetComputedId(c => c.Id));
    }
}
