using System.Data;
using System.Linq.Expressions;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// OpenIddict application acts as an an agent for client. Ie, "Login with Google" app acts as an agent for user with Google account.
/// </summary>
public class AuthAuthorization
{
    // Current implementation actually only really uses subject (user id), status, and type. Everything else is from OpenIddictEntityFrameworkCoreAuthorization.
    public string?                   Id                  { get; set; } // OpenIddict authorization unique id. Ie, "12345"
    public string?                   ApplicationId       { get; set; } // OpenIddict application unique id. Ie, their aplication id. Needed for revokation of all authorizations for a given application.
    public string?                   Subject             { get; set; } // Stable consumer-owned subject identifier. Do not use client id as actual OpenIddict doesn't support multiple authorizations for same application id.
    public string?                   OwnerId             { get; set; } // OpenIddict authorization subject id. Ie, our user id "123". Only needed for future "multiple persons connected from the same consumer app" feature.
    public DateTime?                 CreationDate        { get; set; } // For auditing only. When authorization was created.
    public string?                   Properties          { get; set; } // OpenIddict authorization plain properties
    public IReadOnlyList<string>?    Scopes              { get; set; } // OpenIddict authorization plain scopes
    public string?                   Status              { get; set; } // OpenIddict authorization status. Only "valid" is relevant.
    public string?                   Type                { get; set; } // OpenIddict authorization type. Only "permanent" is relevant.
    public RandomSequence?           Timestamp           { get; set; } // Index concurrency token. OpenIddict requires us to provide this.
    public DateTime                  UpdatedUtcTime      { get; set; } // For auditing only. When authorization was last updated.
}

/// <summary>
/// Persistent document-backed storage for valid and revoked OpenIddict authorizations.
/// </summary>
public class AuthAuthorizationDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase = documentDatabase;

    public async Task<long> CountAsync(CancellationToken cancellationToken)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.Count");
        return await _documentDatabase.CountAsync<AuthAuthorization>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthAuthorization> GetAllAsync(CancellationToken cancellationToken)
        => _documentDatabase.GetAsync<AuthAuthorization>(DocumentQuery.All, cancellationToken);

    public async Task<AuthAuthorization?> GetAsync(string id, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.Get");
        // Returns null when no document has this id, and throws if more than one matches.
        return await _documentDatabase.GetAsync<AuthAuthorization>(DocumentQuery.All.WithIds(id), cancellationToken).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthAuthorization> FindAsync(string? ownerId, string? applicationId, CancellationToken cancellationToken)
        => _documentDatabase.GetAsync<AuthAuthorization>(CreateFindQuery(ownerId, applicationId), cancellationToken);

    public async Task<HashSet<string>> FindIdsAsync(string? ownerId, string? applicationId, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.FindIds");
        // Only metadata is read, so document bodies are not loaded, and the ids come back as a
        // set.
        return await _documentDatabase.GetMetadataAsync<AuthAuthorization>(CreateFindQuery(ownerId, applicationId), cancellationToken).Select(m => m.Id).ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task CreateAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.Create");
        await _documentDatabase.CreateAsync(authorization, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        // Updates need the concurrency token obtained when the document was read.
        authorization.Timestamp.MustNotBeNull();
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.Update");
        await _documentDatabase.UpdateAsync(authorization, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.Delete");
        var authorizationId = authorization.Id.MustNotBeNull();
        // The delete only matches if the timestamp is still the one the caller last read. A
        // document changed since then is left in place.
        var query = DocumentQuery.All.WithIds(authorizationId).WithTimestamp(authorization.Timestamp.MustNotBeNull().Format());
        // Zero deleted documents means either a concurrent update or an earlier removal, and the
        // two cannot be told apart here.
        if (await _documentDatabase.DeleteAsync<AuthAuthorization>(query, cancellationToken).ConfigureAwait(false) == 0)
            throw new DBConcurrencyException($"Authorization {authorizationId} was not deleted because it was concurrently modified or already removed.");
    }

    public async Task<long> DeleteByIdsAsync(IReadOnlyCollection<string> ids, CancellationToken cancellationToken)
    {
        // With nothing to delete, no database round trip is made.
        if (ids.Count == 0)
            return 0;

        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.DeleteByIds");
        return await _documentDatabase.DeleteAsync<AuthAuthorization>(DocumentQuery.All.WithIds(ids.ToArray()), cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        using var p = Profiler.Task($"{nameof(AuthAuthorizationDatabase)}.DeleteByUserId");
        // The owner string must be built the same way as when authorizations were populated, or
        // nothing matches.
        var query = DocumentQuery.All.WithOwner(AuthDocumentOwnerHelper.CreateOwner(userId));
        return await _documentDatabase.DeleteAsync<AuthAuthorization>(query, cancellationToken).ConfigureAwait(false);
    }

    private static DocumentQuery CreateFindQuery(string? ownerId, string? applicationId)
    {
        var query = DocumentQuery.All;

        // A null filter leaves that field unrestricted, so with both null every authorization
        // matches.
        if (ownerId is not null)
            query = query.WithOwner(ownerId);
        if (applicationId is not null)
            query = query.WithIndex(applicationId);

        return query;
    }

    void IDocumentDatabase.Configure()
    {
        var config = DocumentConfiguration.Create<AuthAuthorization>()
            .SetDocumentType("AuthAuthorization")
            .SetId(a => a.Id, fullTextSearch: false)
            .SetIndex(a => a.ApplicationId, fullTextSearch: false)
            .SetOwner(a => a.OwnerId, fullTextSearch: false)
            .SetComputedTimestamp(a => a.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(a => a.Timestamp)
            .SetUpdatedUtcTime(a => a.UpdatedUtcTime, fullTextSearch: false)
            .SetUpdateDocumentMetadata((a, dm) =>
                                       {
                                           // On load, metadata overrides the body. Id,
                                           // ApplicationId (stored as the index), OwnerId and the
                                           // token are all taken from document metadata.
                                           a.Id = dm.Id;
                                           a.ApplicationId = dm.Index;
                                           a.OwnerId = dm.Owner;
                                           // Parse expects every stored document to carry a
                                           // timestamp, which the computed timestamp above always
                                           // produces.
                                           a.Timestamp = RandomSequence.Parse(dm.Timestamp);
                                           a.UpdatedUtcTime = dm.UpdatedUtcTime;
                                           return a;
                                       });

        _documentDatabase.Configure(config);
    }
}
