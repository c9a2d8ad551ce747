/*
 * Stores AuthToken objects in the shared document database and wraps its queries for lookup,
 * listing, counting and deletion. Configure, the explicit IDocumentDatabase member, registers how
 * the token's Id, ReferenceId, AuthorizationId and OwnerId map to the document id, key, index and
 * owner, and keeps Timestamp in metadata instead of the body. Tokens coming back from reads have
 * Id, AuthorizationId, OwnerId, Timestamp and UpdatedUtcTime refilled from metadata. DeleteAsync
 * uses that Timestamp so that it removes only an unchanged document. Bulk deletes either query by
 * index or owner directly, or first collect matching ids and then delete by id.
 */
using System.Data;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthTokenDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public AuthTokenDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    void IDocumentDatabase.Configure()
    {
        // The first timestamp lambda formats the token's own Timestamp. The second derives a new
        // one from a current timestamp string: with none it starts with
        // RandomSequence.CreateNew(), otherwise it parses the string and advances it with Next().
        var documentConfig = DocumentConfiguration
            .Create<AuthToken>()
            .SetDocumentType("AuthToken")
            .SetId(t => t.Id!)
            .SetComputedKey(t => t.ReferenceId)
            .SetIndex(t => t.AuthorizationId!)
            .SetOwner(t => t.OwnerId!)
            .SetComputedTimestamp(
                t => t.Timestamp?.Format(),
                t => (t != null
                        ? RandomSequence.Parse(t).Next()
                        : RandomSequence.CreateNew()
                     ).Format())
            .DoNotSerialize(t => t.Timestamp!)
            .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
            .SetUpdateDocumentMetadata((t, dm) =>
            {
                // Copies stored metadata back onto the token, so a token returned from a read
                // carries the Id and Timestamp that UpdateAsync and DeleteAsync require. The parse
                // assumes the metadata holds a timestamp.
                t.Id = dm.Id;
                t.AuthorizationId = dm.Index;
                t.OwnerId = dm.Owner;
                t.Timestamp = RandomSequence.Parse(dm.Timestamp!);
                t.UpdatedUtcTime = dm.UpdatedUtcTime;
                return t;
            });

        _documentDatabase.Configure(documentConfig);
    }

    public async Task<long> CountAsync(CancellationToken cancellationToken)
    {
        // The profiler scope is disposed when the method returns, so it covers the awaited
        // database call.
        using var _ = Profiler.Task("AuthTokenDatabase.Count");
        return await _documentDatabase
            .CountAsync<AuthToken>(DocumentQuery.All, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Hands back the database's async sequence as it is, with no profiler scope, unlike the
    /// single-result reads.
    /// </summary>
    public IAsyncEnumerable<AuthToken> GetAllAsync(CancellationToken cancellationToken)
    {
        return _documentDatabase.GetAsync<AuthToken>(DocumentQuery.All, cancellationToken);
    }

    public async Task<AuthToken?> GetAsync(string id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.Get");
        // SingleOrDefaultAsync yields null when no document has this id and throws if more than
        // one does.
        return await _documentDatabase
            .GetAsync<AuthToken>(DocumentQuery.All.WithIds(id), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<AuthToken?> GetByReferenceIdAsync(string referenceId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.GetByReferenceId");
        // Looks up by the computed key, which is ReferenceId. A missing key gives null and a
        // duplicate key throws.
        return await _documentDatabase
            .GetAsync<AuthToken>(DocumentQuery.All.WithKeys(referenceId), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthToken> GetByOwnerAsync(string ownerId, CancellationToken cancellationToken)
    {
        return _documentDatabase.GetAsync<AuthToken>(DocumentQuery.All.WithOwner(ownerId), cancellationToken);
    }

    public IAsyncEnumerable<AuthToken> GetByAuthorizationIdAsync(string authorizationId, CancellationToken cancellationToken)
    {
        return _documentDatabase.GetAsync<AuthToken>(DocumentQuery.All.WithIndex(authorizationId), cancellationToken);
    }

    /// <summary>
    /// Distinct non-null <c>AuthorizationId</c> values across every token document.
    /// </summary>
    public async Task<HashSet<string>> GetAuthorizationIdsAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.GetAuthorizationIds");
        // Reads only metadata, not token bodies. The index holds AuthorizationId under the
        // mapping, nulls are dropped and the hash set removes repeats.
        return await _documentDatabase
            .GetMetadataAsync<AuthToken>(DocumentQuery.All, cancellationToken)
            .Select(m => m.Index)
            .Where(index => index is not null)
            .Select(index => index.MustNotBeNull())
            .ToHashSetAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task CreateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.Create");
        await _documentDatabase.CreateAsync(token, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // A token built in code starts with a null Timestamp, so this throws unless the token came
        // back from the database with one set.
        token.Timestamp.MustNotBeNull();

        using var _ = Profiler.Task("AuthTokenDatabase.Update");
        await _documentDatabase.UpdateAsync(token, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(AuthToken token, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.Delete");
        var tokenId = token.Id.MustNotBeNull();
        // Deletion is conditional on both the id and the token's current Timestamp, so a document
        // rewritten since this token was read no longer matches.
        var query = DocumentQuery.All.WithIds(tokenId).WithTimestamp(token.Timestamp.MustNotBeNull().Format());
        if (await _documentDatabase.DeleteAsync<AuthToken>(query, cancellationToken).ConfigureAwait(false) == 0)
        {
            // A zero count means nothing matched that id and timestamp, because the document was
            // changed or already removed.
            throw new DBConcurrencyException("Token " + tokenId +
                                             " was not deleted because it was concurrently modified or already removed.");
        }
    }

    /// <summary>
    /// Deletes the tokens with the given ids. An empty id set is a no-op.
    /// </summary>
    public async Task<long> DeleteByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken cancellationToken)
    {
        // Returns before any query is built, so an empty id list never reaches the database.
        if (ids.Count == 0)
            return 0;

        using var _ = Profiler.Task("AuthTokenDatabase.DeleteByIds");
        return await _documentDatabase
            .DeleteAsync<AuthToken>(DocumentQuery.All.WithIds(ids.ToArray()), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes all tokens belonging to one authorization.
    /// </summary>
    public async Task<long> DeleteByAuthorizationIdAsync(string authorizationId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.DeleteByAuthorizationId");
        return await _documentDatabase
            .DeleteAsync<AuthToken>(DocumentQuery.All.WithIndex(authorizationId), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> DeleteByApplicationIdAsync(
        string applicationId,
        IReadOnlySet<string> authorizationIds,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.DeleteByApplicationId");
        // ApplicationId is not in the mapping, so every token is loaded and filtered in memory.
        // For example, applicationId "a" with authorizationIds {"x"} selects tokens of application
        // "a" plus any token whose AuthorizationId is "x", whatever its application.
        var ids = await _documentDatabase
            .GetAsync<AuthToken>(DocumentQuery.All, cancellationToken)
            .Where(t => t.ApplicationId == applicationId ||
                        (t.AuthorizationId != null && authorizationIds.Contains(t.AuthorizationId)))
            .Select(t => t.Id.MustNotBeNull())
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // When nothing matched, DeleteByIdsAsync returns 0 without issuing a query.
        return await DeleteByIdsAsync(ids, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every auth token owned by the given user. Owner-scoped, so only this user's rows
    /// are touched.
    /// </summary>
    public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("AuthTokenDatabase.DeleteByUserId");
        // Builds the owner value from the numeric user id with AuthDocumentOwnerHelper and deletes
        // every document under that owner, with no timestamp check.
        var query = DocumentQuery.All.WithOwner(AuthDocumentOwnerHelper.CreateOwner(userId));
        return await _documentDatabase
            .DeleteAsync<AuthToken>(query, cancellationToken)
            .ConfigureAwait(false);
    }
}
