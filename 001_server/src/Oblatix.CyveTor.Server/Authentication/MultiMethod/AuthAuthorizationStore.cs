/*
 * Backs the OpenIddict authorization store with the application, authorization and token
 * databases, plus the user cache for subject lookups. A subject is turned into an owner string
 * through AuthDocumentOwnerHelper.ResolveOwner, and an unknown subject yields an empty result
 * instead of a query. Owner and client narrow the database query, and status, type and scopes are
 * then filtered on the returned stream. The getters and setters mostly copy values between
 * OpenIddict's types and the entity, keeping creation dates as UTC and empty scope lists as null.
 * Deletion and pruning consult the token database, and a DBConcurrencyException from the database
 * becomes OpenIddict's ConcurrencyException.
 */
using System.Collections.Immutable;
using System.Data;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users.Caching;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictExceptions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public partial class AuthAuthorizationStore : IOpenIddictAuthorizationStore<AuthAuthorization>
{
    /// <summary>
    /// Used by PruneAsync to detect authorizations whose application no longer exists.
    /// </summary>
    private readonly AuthApplicationDatabase _applicationDatabase;
    private readonly AuthAuthorizationDatabase _authorizationDatabase;
    /// <summary>
    /// Used by DeleteAsync to remove the tokens of a deleted authorization, and by PruneAsync to
    /// keep authorizations that tokens still reference.
    /// </summary>
    private readonly AuthTokenDatabase _tokenDatabase;
    /// <summary>
    /// Maps a subject (user key) to the owner string stored on authorizations.
    /// </summary>
    private readonly UserCache _userCache;

    public AuthAuthorizationStore(AuthApplicationDatabase applicationDatabase,
        AuthAuthorizationDatabase authorizationDatabase, AuthTokenDatabase tokenDatabase, UserCache userCache)
    {
        _applicationDatabase = applicationDatabase;
        _authorizationDatabase = authorizationDatabase;
        _tokenDatabase = tokenDatabase;
        _userCache = userCache;
    }

    public async ValueTask<long> CountAsync(CancellationToken cancellationToken)
    {
        return await _authorizationDatabase.CountAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<AuthAuthorization>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    public async ValueTask CreateAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        await _authorizationDatabase.CreateAsync(authorization, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DeleteAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthAuthorizationStore.Delete");
        // The id is taken up front so that the error message and the token cleanup below use the
        // same value.
        var authorizationId = authorization.Id.MustNotBeNull();
        try
        {
            await _authorizationDatabase.DeleteAsync(authorization, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException ex)
        {
            // The authorization delete failed, so the token cleanup below is skipped and those
            // tokens stay in place.
            throw new OpenIddictExceptions.ConcurrencyException($"Authorization {authorizationId} was not deleted because it was concurrently modified or already removed.", ex);
        }

        // Tokens are removed only after the authorization itself is gone. If this call fails, the
        // authorization is already deleted and its tokens remain.
        await _tokenDatabase.DeleteByAuthorizationIdAsync(authorizationId, cancellationToken).ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthAuthorization> FindAsync(string subject, string client, string status, string type, ImmutableArray<string>? scopes, CancellationToken cancellationToken)
    {
        // A null owner means no owner filter, which is the case when subject is null or empty.
        string? owner = null;
        if (!string.IsNullOrEmpty(subject))
        {
            // No such user means no authorization can exist for this subject.
            owner = AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject);
            if (owner == null)
            {
                return AsyncEnumerable.Empty<AuthAuthorization>();
            }
        }

        // Owner and client go to the database, and an empty client is passed as null to mean any
        // client. Status and type filter only when given. A null or empty scope list matches
        // everything. Otherwise every requested scope must be stored, so asking for openid and
        // profile excludes an authorization holding only openid, and an authorization with null
        // Scopes never matches.
        return _authorizationDatabase.FindAsync(owner, string.IsNullOrEmpty(client) ? null : client, cancellationToken)
            .Where(a => string.IsNullOrEmpty(status) || a.Status == status)
            .Where(a => string.IsNullOrEmpty(type) || a.Type == type)
            // Scopes are filtered in-memory.
            .Where(a => scopes is not { IsDefaultOrEmpty: false } ||
                        (a.Scopes != null && scopes.Value.All(scope => a.Scopes.Contains(scope))));
    }

    public IAsyncEnumerable<AuthAuthorization> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // Unlike the client argument of FindAsync, an empty identifier throws instead of meaning
        // any application.
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        return _authorizationDatabase.FindAsync(null, identifier, cancellationToken);
    }

    public async ValueTask<AuthAuthorization?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        return await _authorizationDatabase.GetAsync(identifier, cancellationToken).ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthAuthorization> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // No such user means no authorization can exist for this subject.
        var owner = AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject);
        if (owner != null)
        {
            return _authorizationDatabase.FindAsync(owner, null, cancellationToken);
        }

        return AsyncEnumerable.Empty<AuthAuthorization>();
    }

    public ValueTask<string?> GetApplicationIdAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(authorization.ApplicationId);

    public ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<AuthAuthorization>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
        => throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    public ValueTask<DateTimeOffset?> GetCreationDateAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        // The stored value is taken as UTC, because SetCreationDateAsync stores UtcDateTime, and
        // it is marked so to give a zero offset. A date set as 10:00+02:00 is stored as 08:00 and
        // read back as 08:00+00:00. Without SpecifyKind, an Unspecified value would receive the
        // local offset.
        DateTimeOffset? date = authorization.CreationDate.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(authorization.CreationDate.Value, DateTimeKind.Utc))
            : null;

        return new(date);
    }

    public ValueTask<string?> GetIdAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(authorization.Id);

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(AuthPropertiesHelper.ReadProperties(authorization.Properties));

    public ValueTask<ImmutableArray<string>> GetScopesAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        var scopes = authorization.Scopes;
        // Null and empty both give an empty, non-default array, so a caller of this method does
        // not receive a default ImmutableArray.
        return new(scopes is { Count: > 0 } ? [.. scopes] : []);
    }

    public ValueTask<string?> GetStatusAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(authorization.Status);

    public ValueTask<string?> GetSubjectAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(authorization.Subject);

    public ValueTask<string?> GetTypeAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
        => new(authorization.Type);

    public ValueTask<AuthAuthorization> InstantiateAsync(CancellationToken cancellationToken) => new(new AuthAuthorization());

    public IAsyncEnumerable<AuthAuthorization> ListAsync(int? count, int? offset, CancellationToken cancellationToken)
        => throw new NotSupportedException("Listing authorizations is not supported.");

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<AuthAuthorization>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
        => throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    public async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthAuthorizationStore.Prune");

        // Creation dates are stored as UTC DateTime, so the threshold is converted before the
        // comparison.
        var thresholdUtc = threshold.UtcDateTime;
        // Both sets are loaded once, before the scan, and serve as in-memory lookups for every
        // authorization checked below.
        var authorizationIdsWithTokens = await _tokenDatabase.GetAuthorizationIdsAsync(cancellationToken).ConfigureAwait(false);
        var applicationIds = await _applicationDatabase.GetIdsAsync(cancellationToken).ConfigureAwait(false);

        // A candidate must be older than the threshold, and a null CreationDate never compares as
        // older, so it is kept. It must also be non-valid, ad-hoc or tied to a deleted
        // application, and no token may reference it. Example: a valid permanent authorization
        // whose application still exists is kept, while the same one with its application gone is
        // deleted if no token points at it.
        var authorizationIds = await _authorizationDatabase.GetAllAsync(cancellationToken)
            .Where(a => a.CreationDate < thresholdUtc)
            .Where(a => a.Status != "valid" || a.Type == "ad-hoc" || HasMissingApplication(a, applicationIds))
            .Where(a => !authorizationIdsWithTokens.Contains(a.Id.MustNotBeNull()))
            .Select(a => a.Id.MustNotBeNull())
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // The ids are materialized before this call, so the scan finishes before any row is
        // removed. The count returned is whatever DeleteByIdsAsync reports.
        return await _authorizationDatabase.DeleteByIdsAsync(authorizationIds, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeAsync(string subject, string client, string status, string type, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthAuthorizationStore.Revoke");
        // Scopes are passed as null so they do not filter. Any of subject, client, status or type
        // left empty matches every authorization.
        return await RevokeMatchingAsync(FindAsync(subject, client, status, type, null, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        using var _ = Profiler.Task("AuthAuthorizationStore.RevokeByApplicationId");
        // Authorizations that are already revoked are filtered out before RevokeMatchingAsync sees
        // them.
        return await RevokeMatchingAsync(FindByApplicationIdAsync(identifier, cancellationToken).Where(NotYetRevoked), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);
        using var _ = Profiler.Task("AuthAuthorizationStore.RevokeBySubject");
        return await RevokeMatchingAsync(FindBySubjectAsync(subject, cancellationToken).Where(NotYetRevoked), cancellationToken).ConfigureAwait(false);
    }

    public ValueTask SetApplicationIdAsync(AuthAuthorization authorization, string? identifier, CancellationToken cancellationToken)
    {
        authorization.ApplicationId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetCreationDateAsync(AuthAuthorization authorization, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        // The date is stored as UTC, dropping the offset. Null clears the date, which then keeps
        // the authorization out of PruneAsync.
        authorization.CreationDate = date?.UtcDateTime;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(AuthAuthorization authorization, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
    {
        // The value is serialized through AuthPropertiesHelper, and GetPropertiesAsync reads it
        // back through the same helper.
        authorization.Properties = AuthPropertiesHelper.WriteProperties(properties);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetScopesAsync(AuthAuthorization authorization, ImmutableArray<string> scopes, CancellationToken cancellationToken)
    {
        // Default and empty arrays both become null, which GetScopesAsync and FindAsync treat as
        // no scopes.
        authorization.Scopes = scopes.IsDefaultOrEmpty ? null : [.. scopes];
        return ValueTask.CompletedTask;
    }

    public ValueTask SetStatusAsync(AuthAuthorization authorization, string? status, CancellationToken cancellationToken)
    {
        authorization.Status = status;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetSubjectAsync(AuthAuthorization authorization, string? subject, CancellationToken cancellationToken)
    {
        authorization.Subject = subject;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetTypeAsync(AuthAuthorization authorization, string? type, CancellationToken cancellationToken)
    {
        authorization.Type = type;
        return ValueTask.CompletedTask;
    }

    public async ValueTask UpdateAsync(AuthAuthorization authorization, CancellationToken cancellationToken)
    {
        try
        {
            await _authorizationDatabase.UpdateAsync(authorization, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException ex)
        {
            // Here the id is interpolated directly, so a null id appears blank in the message.
            throw new OpenIddictExceptions.ConcurrencyException($"Authorization {authorization.Id} was not updated because it was concurrently modified.", ex);
        }
    }

    /// <summary>
    /// Returns true only when an application id is set and that application no longer exists.
    /// Authorizations without an application are not counted here.
    /// </summary>
    private static bool HasMissingApplication(AuthAuthorization authorization, HashSet<string> applicationIds)
        => authorization.ApplicationId != null && !applicationIds.Contains(authorization.ApplicationId);

    /// <summary>
    /// A plain string comparison, so a null status counts as not revoked.
    /// </summary>
    private static bool NotYetRevoked(AuthAuthorization authorization) => authorization.Status != "revoked";
}
