/*
 * Creates, lists and deletes StoredRequest documents through the shared DocumentDatabase.
 * Configure registers their document type and takes each request's Id as the document id.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// The requests waiting for their handler, as StoredRequest documents (id: the request's id).
/// </summary>
public class StoredRequestDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public Task<StoredRequest> CreateAsync(StoredRequest request, CancellationToken cancellationToken) =>
        documentDatabase.CreateAsync(request, cancellationToken);

    /// <summary>
    /// Loads every stored request into one array, with no filter or paging.
    /// </summary>
    public async Task<StoredRequest[]> GetAllAsync(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<StoredRequest>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Matches by the document id, which Configure sets to the request's Id.
    /// </summary>
    public Task<int> DeleteAsync(string id, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync<StoredRequest>(DocumentQuery.All.WithIds(id), cancellationToken);

    /// <summary>
    /// An explicit implementation, so it can be called only through IDocumentDatabase.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<StoredRequest>()
            .SetDocumentType("StoredRequest")
            .SetComputedId(r => r.Id));
    }
}
