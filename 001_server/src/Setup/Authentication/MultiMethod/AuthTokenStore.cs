/*
 * Implements OpenIddict's token store over three databases (tokens, authorizations, applications)
 * and a user cache that maps subject strings to owner keys. Lookups either use a dedicated
 * database query (id, reference id, authorization id, owner) or read every token and filter in
 * memory, while arbitrary LINQ queries and paged listing throw NotSupportedException. The getters
 * and setters only read or write fields on the in-memory AuthToken, so changes persist only
 * through CreateAsync, UpdateAsync or DeleteAsync. The revoke methods stream the matching tokens
 * into RevokeMatchingAsync, and pruning loads all three collections into memory to pick the tokens
 * to delete in one batch.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users.Caching;
using JetBrains.Annotations;
using OpenIddict.Abstractions;

[UsedImplicitly]
public partial class AuthTokenStore(
    AuthApplicationDatabase applicationDatabase,
    AuthAuthorizationDatabase authorizationDatabase,
    AuthTokenDatabase tokenDatabase,
    TimeProvider timeProvider,
    UserCache userCache) : IOpenIddictTokenStore<AuthToken>
{
    private readonly AuthApplicationDatabase _applicationDatabase = applicationDatabase;
    private readonly AuthAuthorizationDatabase _authorizationDatabase = authorizationDatabase;
    private readonly AuthTokenDatabase _tokenDatabase = tokenDatabase;
    private readonly TimeProvider _timeProvider = timeProvider;
    /// <summary>
    /// Used only to turn a subject string into an owner key through
    /// AuthDocumentOwnerHelper.ResolveOwner in the subject-based lookups.
    /// </summary>
    private readonly UserCache _userCache = userCache;

    public async ValueTask<long> CountAsync(CancellationToken cancellationToken)
    {
        return await _tokenDatabase.CountAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<long> CountAsync<TResult>(
        Func<IQueryable<AuthToken>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        // Throws for every call, so an OpenIddict feature that needs queryable counting fails here
        // instead of running a partial query.
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    public async ValueTask CreateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        await _tokenDatabase.CreateAsync(token, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DeleteAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // A DBConcurrencyException from the database becomes OpenIddict's ConcurrencyException,
        // the type OpenIddict's managers treat as a concurrency conflict; other exceptions pass
        // through unchanged.
        try
        {
            await _tokenDatabase.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException exception)
        {
            throw new OpenIddictExceptions.ConcurrencyException(
                $"Token {token.Id} was not deleted because it was concurrently modified or already removed.",
                exception);
        }
    }

    public IAsyncEnumerable<AuthToken> FindAsync(
        string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        // An empty or null subject reads every token, but a subject the user cache cannot resolve
        // yields an empty sequence. An unknown subject therefore matches nothing instead of
        // widening to all tokens.
        var tokens = string.IsNullOrEmpty(subject)
            ? _tokenDatabase.GetAllAsync(cancellationToken)
            : AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject) is { } owner
                ? _tokenDatabase.GetByOwnerAsync(owner, cancellationToken)
                : AsyncEnumerable.Empty<AuthToken>();

        // Each filter is skipped when its argument is null or empty; otherwise it is an exact,
        // case-sensitive string match applied in memory as tokens stream in. For example, client
        // "app1" with status and type null keeps every token of the subject whose ApplicationId is
        // "app1".
        return tokens
            .Where(t => string.IsNullOrEmpty(client) || t.ApplicationId == client)
            .Where(t => string.IsNullOrEmpty(status) || t.Status == status)
            .Where(t => string.IsNullOrEmpty(type) || t.Type == type);
    }

    public IAsyncEnumerable<AuthToken> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        // No application-keyed query is used here: every token is read and filtered in memory, so
        // the cost grows with the total token count, not with the matches.
        return _tokenDatabase.GetAllAsync(cancellationToken).Where(t => t.ApplicationId == identifier);
    }

    public IAsyncEnumerable<AuthToken> FindByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        return _tokenDatabase.GetByAuthorizationIdAsync(identifier, cancellationToken);
    }

    public async ValueTask<AuthToken?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // ThrowIfNullOrEmpty throws ArgumentNullException for null and ArgumentException for an
        // empty string, before any database call.
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        return await _tokenDatabase.GetAsync(identifier, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<AuthToken?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        return await _tokenDatabase.GetByReferenceIdAsync(identifier, cancellationToken).ConfigureAwait(false);
    }

    public IAsyncEnumerable<AuthToken> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // An unresolvable subject gives an empty sequence rather than an exception.
        return AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject) is { } owner
            ? _tokenDatabase.GetByOwnerAsync(owner, cancellationToken)
            : AsyncEnumerable.Empty<AuthToken>();
    }

    public ValueTask<string?> GetApplicationIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.ApplicationId);
    }

    public ValueTask<TResult> GetAsync<TState, TResult>(
        Func<IQueryable<AuthToken>, TState, IQueryable<TResult>> query, TState state,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    public ValueTask<string?> GetAuthorizationIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.AuthorizationId);
    }

    public ValueTask<DateTimeOffset?> GetCreationDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // Stored dates carry no offset. SpecifyKind marks them as UTC, so the result has a zero
        // offset; without it, a stored 10:00 of unspecified kind would take the server's local
        // offset (say +02:00) and mean 08:00 UTC.
        return ValueTask.FromResult(token.CreationDate is { } date
            ? new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc))
            : (DateTimeOffset?)null);
    }

    public ValueTask<DateTimeOffset?> GetExpirationDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // Same UTC conversion as the creation date; a null expiration stays null.
        return ValueTask.FromResult(token.ExpirationDate is { } date
            ? new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc))
            : (DateTimeOffset?)null);
    }

    public ValueTask<string?> GetIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.Id);
    }

    public ValueTask<string?> GetPayloadAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.Payload);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(
        AuthToken token, CancellationToken cancellationToken)
    {
        // Properties are kept in the token in the form written by
        // AuthPropertiesHelper.WriteProperties in SetPropertiesAsync, and this reads them back
        // with the matching helper.
        return ValueTask.FromResult(AuthPropertiesHelper.ReadProperties(token.Properties));
    }

    public ValueTask<DateTimeOffset?> GetRedemptionDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // Same UTC conversion as the other date getters.
        return ValueTask.FromResult(token.RedemptionDate is { } date
            ? new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc))
            : (DateTimeOffset?)null);
    }

    public ValueTask<string?> GetReferenceIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.ReferenceId);
    }

    public ValueTask<string?> GetStatusAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.Status);
    }

    public ValueTask<string?> GetSubjectAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.Subject);
    }

    public ValueTask<string?> GetTypeAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(token.Type);
    }

    public ValueTask<AuthToken> InstantiateAsync(CancellationToken cancellationToken)
    {
        // The new token exists only in memory until CreateAsync stores it.
        return ValueTask.FromResult(new AuthToken());
    }

    public IAsyncEnumerable<AuthToken> ListAsync(int? count, int? offset, CancellationToken cancellationToken)
    {
        // Paged listing throws for every call; callers must use the Find methods instead.
        throw new NotSupportedException("Listing tokens is not supported.");
    }

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<AuthToken>, TState, IQueryable<TResult>> query, TState state,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    public async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenStore.Prune");
        // The threshold and the current time are both plain UTC DateTime values, matching the way
        // the setters store dates, so the comparisons below line up.
        var thresholdUtc = threshold.UtcDateTime;
        // The current time comes from the injected TimeProvider, which sets the moment at which
        // tokens count as expired.
        var utcNow = _timeProvider.GetUtcDateTimeNow();

        var applicationIds = await _applicationDatabase.GetIdsAsync(cancellationToken).ConfigureAwait(false);

        // Each authorization is reduced to its status and application id, keyed by id, so token
        // references can be checked without further queries. ToDictionaryAsync throws if two
        // authorizations share an id.
        var authorizationsById = await _authorizationDatabase.GetAllAsync(cancellationToken)
            .ToDictionaryAsync(
                a => a.Id.MustNotBeNull(),
                a => new AuthorizationReference(a.Status, a.ApplicationId),
                cancellationToken: cancellationToken).ConfigureAwait(false);

        // Each token becomes a TokenSummary keyed by id; a null Superseded flag counts as false.
        // IsDead uses this dictionary to look up replacement tokens.
        var tokensById = await _tokenDatabase.GetAllAsync(cancellationToken)
            .Select(t => new TokenSummary(
                t.Id.MustNotBeNull(),
                t.Status,
                t.ReplacementId,
                t.Superseded.GetValueOrDefault(),
                t.CreationDate,
                t.ExpirationDate,
                t.AuthorizationId,
                t.ApplicationId))
            .ToDictionaryAsync(t => t.Id, cancellationToken: cancellationToken).ConfigureAwait(false);

        // A token is deleted only if it was created before the threshold and is also dead, expired
        // or pointing at a missing or invalid authorization or application. Lifted comparisons
        // with null are false, so a token with no creation date is never pruned and a null
        // expiration never counts as expired.
        var deadIds = tokensById.Values
            .Where(t => t.CreationDate < thresholdUtc)
            .Where(t => IsDead(t, tokensById) || t.ExpirationDate < utcNow
                || HasInvalidReference(t, authorizationsById, applicationIds))
            .Select(t => t.Id)
            .ToArray();

        // All chosen ids go to the database in one call, and its count is returned as the number
        // pruned.
        return await _tokenDatabase.DeleteByIdsAsync(deadIds, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeAsync(
        string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenStore.Revoke");
        // The tokens are chosen by FindAsync's filters alone, so only the status argument decides
        // whether tokens that are already revoked are included.
        return await RevokeMatchingAsync(FindAsync(subject, client, status, type, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByApplicationIdAsync(string identifier,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        using var _ = Profiler.Task("AuthTokenStore.RevokeByApplicationId");
        // NotYetRevoked drops tokens already marked revoked, so the count returned covers only
        // tokens whose status this call changes.
        return await RevokeMatchingAsync(
            FindByApplicationIdAsync(identifier, cancellationToken).Where(NotYetRevoked),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);
        using var _ = Profiler.Task("AuthTokenStore.RevokeByAuthorizationId");
        // Same pattern as revocation by application, driven by the authorization-id lookup.
        return await RevokeMatchingAsync(
            FindByAuthorizationIdAsync(identifier, cancellationToken).Where(NotYetRevoked),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);
        using var _ = Profiler.Task("AuthTokenStore.RevokeBySubject");
        // An unresolvable subject produces an empty sequence, so nothing is revoked and the count
        // is whatever RevokeMatchingAsync returns for no tokens.
        return await RevokeMatchingAsync(
            FindBySubjectAsync(subject, cancellationToken).Where(NotYetRevoked),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByMethodAsync(int userId, string methodKey,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("AuthTokenStore.RevokeByMethod");
        // The owner key is built directly from the numeric user id, with no user cache lookup.
        // Tokens are then kept only if not yet revoked and their method key, read from the token's
        // properties, equals methodKey exactly.
        var tokens = _tokenDatabase.GetByOwnerAsync(AuthDocumentOwnerHelper.CreateOwner(userId), cancellationToken)
            .Where(NotYetRevoked)
            .Where(token => AuthTokenPropertiesHelper.GetMethodKey(token) == methodKey);
        return await RevokeMatchingAsync(tokens, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask SetApplicationIdAsync(AuthToken token, string? identifier, CancellationToken cancellationToken)
    {
        token.ApplicationId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetAuthorizationIdAsync(AuthToken token, string? identifier, CancellationToken cancellationToken)
    {
        token.AuthorizationId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetCreationDateAsync(AuthToken token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        // The offset is folded into UTC before storing: 12:00+02:00 is stored as 10:00, and null
        // stays null.
        token.CreationDate = date?.UtcDateTime;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetExpirationDateAsync(AuthToken token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        token.ExpirationDate = date?.UtcDateTime;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPayloadAsync(AuthToken token, string? payload, CancellationToken cancellationToken)
    {
        token.Payload = payload;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(
        AuthToken token, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
    {
        // The dictionary is serialized into the token's Properties field, and GetPropertiesAsync
        // reads it back with AuthPropertiesHelper.
        token.Properties = AuthPropertiesHelper.WriteProperties(properties);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRedemptionDateAsync(
        AuthToken token, DateTimeOffset? date, CancellationToken cancellationToken)
    {
        token.RedemptionDate = date?.UtcDateTime;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetReferenceIdAsync(AuthToken token, string? identifier, CancellationToken cancellationToken)
    {
        token.ReferenceId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetStatusAsync(AuthToken token, string? status, CancellationToken cancellationToken)
    {
        token.Status = status;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetSubjectAsync(AuthToken token, string? subject, CancellationToken cancellationToken)
    {
        token.Subject = subject;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetTypeAsync(AuthToken token, string? type, CancellationToken cancellationToken)
    {
        token.Type = type;
        return ValueTask.CompletedTask;
    }

    public async ValueTask UpdateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        try
        {
            // As in DeleteAsync, a DBConcurrencyException is turned into OpenIddict's
            // ConcurrencyException so callers see a conflict instead of a raw database error.
            await _tokenDatabase.UpdateAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException e)
        {
            throw new OpenIddictExceptions.ConcurrencyException(
                $"Token {token.Id} was not updated because it was concurrently modified.", e);
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparison, so a token whose status differs only in case still counts
    /// as not revoked.
    /// </summary>
    private static bool NotYetRevoked(AuthToken token) => token.Status != "revoked";

    /// <summary>
    /// Decides from status alone whether an old token is dead. Inactive and valid tokens are kept,
    /// revoked tokens are dead unless superseded, and any other status, including null, is dead.
    /// The creation threshold in PruneAsync still applies on top of this.
    /// </summary>
    private static bool IsDead(TokenSummary token, Dictionary<string, TokenSummary> tokensById)
    {
        switch (token.Status)
        {
            case OpenIddictConstants.Statuses.Inactive:
            case OpenIddictConstants.Statuses.Valid:
                return false;
            case OpenIddictConstants.Statuses.Redeemed:
                // A redeemed token with no replacement is kept. With a replacement, it is dead
                // unless that replacement exists and is still valid. For example, if A was
                // redeemed into B, A is kept while B is valid and becomes dead once B is redeemed,
                // revoked or gone.
                return token.ReplacementId is not null && !HasUnusedReplacement(token, tokensById);
            case OpenIddictConstants.Statuses.Revoked:
                return !token.Superseded;
            default:
                return true;
        }
    }

    private static bool HasUnusedReplacement(TokenSummary token, Dictionary<string, TokenSummary> tokensById)
    {
        // A replacement id not found in the loaded tokens counts as not unused, which makes the
        // redeemed token dead.
        return token.ReplacementId is not null
            && tokensById.TryGetValue(token.ReplacementId, out var replacement)
            && replacement.Status == OpenIddictConstants.Statuses.Valid;
    }

    private static bool HasInvalidReference(
        TokenSummary token,
        Dictionary<string, AuthorizationReference> authorizationsById,
        HashSet<string> applicationIds)
    {
        // A null application id is allowed, but a non-null id must be one of the existing
        // applications.
        if (token.ApplicationId is not null && !applicationIds.Contains(token.ApplicationId))
            return true;

        // A token tied to no authorization has nothing more to check.
        if (token.AuthorizationId is null)
            return false;

        // A reference to an authorization that no longer exists makes the token invalid.
        if (!authorizationsById.TryGetValue(token.AuthorizationId, out var authorization))
            return true;

        // The authorization must itself be "valid" and, if it names an application, that
        // application must exist. For example, a token whose authorization is "revoked" is pruned
        // once it is older than the threshold.
        return authorization.Status != "valid"
            || authorization.ApplicationId is not null && !applicationIds.Contains(authorization.ApplicationId);
    }

    /// <summary>
    /// Holds only the two authorization fields the reference check reads.
    /// </summary>
    private sealed record AuthorizationReference(string? Status, string? ApplicationId);

    /// <summary>
    /// Carries only the token fields the pruning rules read, leaving out payload and properties, so
    /// holding every token in memory stays light.
    /// </summary>
    private sealed record TokenSummary(
        string Id,
        string? Status,
        string? ReplacementId,
        bool Superseded,
        DateTime? CreationDate,
        DateTime? ExpirationDate,
        string? AuthorizationId,
        string? ApplicationId);
}
