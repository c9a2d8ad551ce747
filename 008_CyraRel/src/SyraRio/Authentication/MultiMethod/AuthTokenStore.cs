/*
 * Stores OpenIddict tokens for AuthToken by passing reads and writes to the token database, and
 * converts between OpenIddict's DateTimeOffset values and the stored UTC DateTime fields. Subject
 * lookups first turn the subject into an owner through the user cache, then query by owner;
 * client, status and type filters run in memory over the returned async stream. Revocation gathers
 * the matching tokens, marks each "revoked" and saves it through UpdateAsync, collecting failures
 * into one AggregateException. Pruning loads application ids, all authorizations and a summary of
 * every token into memory and deletes the old tokens that are dead, expired or point at a missing
 * or invalid application or authorization.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Text.Json;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The store keeps no token state of its own: every read and write goes to the injected databases,
/// and the fields are assigned only in the constructor.
/// </summary>
public class AuthTokenStore : IOpenIddictTokenStore<AuthToken>
{
    public AuthTokenStore(AuthApplicationDatabase applicationDatabase,
        AuthAuthorizationDatabase authorizationDatabase,
        AuthTokenDatabase tokenDatabase,
        TimeProvider timeProvider,
        UserCache userCache)
    {
        _applicationDatabase = applicationDatabase;
        _authorizationDatabase = authorizationDatabase;
        _tokenDatabase = tokenDatabase;
        _timeProvider = timeProvider;
        _userCache = userCache;
    }

    public async ValueTask<long> CountAsync(CancellationToken cancellationToken)
    {
        var count = await _tokenDatabase.CountAsync(cancellationToken).ConfigureAwait(false);
        return count;
    }

    /// <summary>
    /// The arbitrary-query members throw NotSupportedException, so any caller that depends on
    /// IQueryable composition fails at the call instead of getting partial results.
    /// </summary>
    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<AuthToken>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    public async ValueTask CreateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        await _tokenDatabase.CreateAsync(token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A DBConcurrencyException from the database becomes OpenIddict's ConcurrencyException, with
    /// the original kept as the inner exception.
    /// </summary>
    public async ValueTask DeleteAsync(AuthToken token, CancellationToken cancellationToken)
    {
        try
        {
            await _tokenDatabase.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException exception)
        {
            throw new OpenIddictExceptions.ConcurrencyException($"Token {token.Id} was not deleted because it was concurrently modified or already removed.", exception);
        }
    }

    /// <summary>
    /// Null or empty arguments act as wildcards. For example, subject "s", client null, status
    /// "valid" and type null yields only the tokens of the owner resolved from "s" whose Status is
    /// "valid". A subject that does not resolve to an owner yields an empty sequence without
    /// querying the token database.
    /// </summary>
    public IAsyncEnumerable<AuthToken> FindAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        IAsyncEnumerable<AuthToken> source;
        if (string.IsNullOrEmpty(subject))
        {
            source = _tokenDatabase.GetAllAsync(cancellationToken);
        }
        else
        {
            var owner = AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject);
            if (owner is null)
                return AsyncEnumerable.Empty<AuthToken>();

            source = _tokenDatabase.GetByOwnerAsync(owner, cancellationToken);
        }

        // The filters are lazy and compare exact strings, so nothing is read until the caller
        // enumerates, and a stored null never matches a non-empty filter value.
        return source.Where(a => string.IsNullOrEmpty(client) || a.ApplicationId == client)
            .Where(a => string.IsNullOrEmpty(status) || a.Status == status)
            .Where(a => string.IsNullOrEmpty(type) || a.Type == type);
    }

    /// <summary>
    /// There is no application-id lookup in the database here, so this scans every token and keeps
    /// those whose ApplicationId equals the identifier exactly.
    /// </summary>
    public IAsyncEnumerable<AuthToken> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        return _tokenDatabase.GetAllAsync(cancellationToken)
            .Where(a => a.ApplicationId == identifier);
    }

    public IAsyncEnumerable<AuthToken> FindByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        return _tokenDatabase.GetByAuthorizationIdAsync(identifier, cancellationToken);
    }

    public async ValueTask<AuthToken?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        var token = await _tokenDatabase.GetAsync(identifier, cancellationToken).ConfigureAwait(false);
        return token;
    }

    public async ValueTask<AuthToken?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        var token = await _tokenDatabase.GetByReferenceIdAsync(identifier, cancellationToken).ConfigureAwait(false);
        return token;
    }

    public IAsyncEnumerable<AuthToken> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // The owner comes from the same resolver that FindAsync uses, so both methods agree on
        // which subjects are unknown and return an empty sequence for them.
        var owner = AuthDocumentOwnerHelper.ResolveOwner(_userCache, subject);
        return owner is null ? AsyncEnumerable.Empty<AuthToken>() : _tokenDatabase.GetByOwnerAsync(owner, cancellationToken);
    }

    public ValueTask<string?> GetApplicationIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.ApplicationId);
    }

    public ValueTask<TResult> GetAsync<TState, TResult>(Func<IQueryable<AuthToken>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    public ValueTask<string?> GetAuthorizationIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.AuthorizationId);
    }

    public ValueTask<DateTimeOffset?> GetCreationDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // The stored DateTime is marked as UTC before wrapping, so the result always has a zero
        // offset and the stored Kind is ignored. This matches the setters, which store
        // UtcDateTime.
        return new ValueTask<DateTimeOffset?>(token.CreationDate is { } a
            ? new DateTimeOffset(DateTime.SpecifyKind(a, DateTimeKind.Utc))
            : null);
    }

    public ValueTask<DateTimeOffset?> GetExpirationDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<DateTimeOffset?>(token.ExpirationDate is { } a
            ? new DateTimeOffset(DateTime.SpecifyKind(a, DateTimeKind.Utc))
            : null);
    }

    public ValueTask<string?> GetIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.Id);
    }

    public ValueTask<string?> GetPayloadAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.Payload);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(AuthToken token, CancellationToken cancellationToken)
    {
        // Properties are stored in serialized form, and the helper turns them back into the
        // dictionary on every call, so changes to the returned dictionary are not saved unless
        // SetPropertiesAsync is called.
        return new ValueTask<ImmutableDictionary<string, JsonElement>>(AuthPropertiesHelper.ReadProperties(token.Properties));
    }

    public ValueTask<DateTimeOffset?> GetRedemptionDateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<DateTimeOffset?>(token.RedemptionDate is { } a
            ? new DateTimeOffset(DateTime.SpecifyKind(a, DateTimeKind.Utc))
            : null);
    }

    public ValueTask<string?> GetReferenceIdAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.ReferenceId);
    }

    public ValueTask<string?> GetStatusAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.Status);
    }

    public ValueTask<string?> GetSubjectAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.Subject);
    }

    public ValueTask<string?> GetTypeAsync(AuthToken token, CancellationToken cancellationToken)
    {
        return new ValueTask<string?>(token.Type);
    }

    /// <summary>
    /// The new instance is not saved here; it reaches the database only through CreateAsync.
    /// </summary>
    public ValueTask<AuthToken> InstantiateAsync(CancellationToken cancellationToken)
    {
        return new ValueTask<AuthToken>(new AuthToken());
    }

    /// <summary>
    /// Paged listing is not offered, so callers must use the Find methods.
    /// </summary>
    public IAsyncEnumerable<AuthToken> ListAsync(int? count, int? offset, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Listing tokens is not supported.");
    }

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<AuthToken>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");
    }

    /// <summary>
    /// The whole prune runs in memory over full copies of the three collections, so its cost grows
    /// with the total number of tokens, not just the deleted ones.
    /// </summary>
    public async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenStore.Prune");

        // Both sides of the creation comparison are UTC DateTime values. A token with no
        // CreationDate compares false and is never pruned.
        var thresholdUtc = threshold.UtcDateTime;
        // Only the expiration check uses the current time. A null ExpirationDate compares false
        // against it, so such a token is never treated as expired.
        var utcNow = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);

        // These ids are passed to HasInvalidReference as a set, so membership checks are cheap for
        // every token.
        var applicationIds = await _applicationDatabase.GetIdsAsync(cancellationToken).ConfigureAwait(false);

        // The dictionary needs unique non-null ids: a null id fails in MustNotBeNull, and a
        // duplicate id makes ToDictionaryAsync throw.
        var authorizationsById = await _authorizationDatabase.GetAllAsync(cancellationToken)
            .ToDictionaryAsync(a => a.Id.MustNotBeNull(), a => new AuthorizationReference(a.Status, a.ApplicationId), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Superseded is true only when the stored value is true, so null and false both count as
        // not superseded.
        var tokensById = await _tokenDatabase.GetAllAsync(cancellationToken)
            .Select(t => new TokenSummary(t.Id.MustNotBeNull(), t.Status, t.ReplacementId, t.Superseded == true, t.CreationDate, t.ExpirationDate, t.AuthorizationId, t.ApplicationId))
            .ToDictionaryAsync(a => a.Id, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A token is deleted only when it is older than the threshold and at least one of these
        // holds: it is dead, its expiration is in the past, or one of its references is invalid. A
        // recent token is kept even if it is revoked or expired.
        var idsToDelete = tokensById.Values
            .Where(a => a.CreationDate < thresholdUtc)
            .Where(a => IsDead(a, tokensById) || a.ExpirationDate < utcNow || HasInvalidReference(a, authorizationsById, applicationIds))
            .Select(a => a.Id)
            .ToArray();

        // The returned count is the database's delete result, not the length of idsToDelete.
        var removed = await _tokenDatabase.DeleteByIdsAsync(idsToDelete, cancellationToken).ConfigureAwait(false);
        return removed;
    }

    public async ValueTask<long> RevokeAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AuthTokenStore.Revoke");

        // Unlike the other revoke methods, this adds no NotYetRevoked filter, so tokens that are
        // already revoked and match are saved again and counted unless the status argument
        // excludes them.
        return await RevokeMatchingAsync(FindAsync(subject, client, status, type, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        using var _ = Profiler.Task("AuthTokenStore.RevokeByApplicationId");

        return await RevokeMatchingAsync(FindByApplicationIdAsync(identifier, cancellationToken).Where(NotYetRevoked), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        using var _ = Profiler.Task("AuthTokenStore.RevokeByAuthorizationId");

        return await RevokeMatchingAsync(FindByAuthorizationIdAsync(identifier, cancellationToken).Where(NotYetRevoked), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        using var _ = Profiler.Task("AuthTokenStore.RevokeBySubject");

        return await RevokeMatchingAsync(FindBySubjectAsync(subject, cancellationToken).Where(NotYetRevoked), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<long> RevokeByMethodAsync(int userId, string methodKey, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("AuthTokenStore.RevokeByMethod");

        // The owner is built straight from the numeric user id, without the user cache. Only
        // tokens that are not yet revoked and whose method key equals methodKey exactly are
        // revoked.
        var tokens = _tokenDatabase.GetByOwnerAsync(AuthDocumentOwnerHelper.CreateOwner(userId), cancellationToken)
            .Where(NotYetRevoked)
            .Where(a => AuthTokenPropertiesHelper.GetMethodKey(a) == methodKey);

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
        // The setters store the instant as UTC and drop the offset. For example, 12:00 +02:00 is
        // stored as 10:00 and read back as 10:00 +00:00.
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

    public ValueTask SetPropertiesAsync(AuthToken token, ImmutableDictionary<string, JsonElement>? properties, CancellationToken cancellationToken)
    {
        token.Properties = AuthPropertiesHelper.WriteProperties(properties);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRedemptionDateAsync(AuthToken token, DateTimeOffset? date, CancellationToken cancellationToken)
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

    /// <summary>
    /// UpdateAsync is also the save step for every revocation, so the concurrency exception thrown
    /// here ends up inside RevokeMatchingAsync's AggregateException.
    /// </summary>
    public async ValueTask UpdateAsync(AuthToken token, CancellationToken cancellationToken)
    {
        try
        {
            await _tokenDatabase.UpdateAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException exception)
        {
            throw new OpenIddictExceptions.ConcurrencyException($"Token {token.Id} was not updated because it was concurrently modified.", exception);
        }
    }

    /// <summary>
    /// The check is an exact match on "revoked", so a token with a null or differently cased status
    /// counts as not revoked.
    /// </summary>
    private static bool NotYetRevoked(AuthToken a) => a.Status != "revoked";

    /// <summary>
    /// "inactive" and "valid" are live. A "redeemed" token is dead only when it has a ReplacementId
    /// and that replacement is missing or not "valid". For example, if replacement b is "valid" the
    /// token is kept, and if b is "redeemed" it is dead. A "revoked" token is dead unless it is
    /// superseded. Any other status, null included, is dead.
    /// </summary>
    private static bool IsDead(TokenSummary a, Dictionary<string, TokenSummary> tokensById) =>
        a.Status switch
        {
            "inactive" or "valid" => false,
            "redeemed" => a.ReplacementId is not null && !HasUnusedReplacement(a, tokensById),
            "revoked" => !a.Superseded,
            _ => true,
        };

    /// <summary>
    /// A replacement id that is not found in the loaded tokens counts as not unused.
    /// </summary>
    private static bool HasUnusedReplacement(TokenSummary a, Dictionary<string, TokenSummary> tokensById) =>
        a.ReplacementId is not null && tokensById.TryGetValue(a.ReplacementId, out var b) && b.Status == "valid";

    /// <summary>
    /// An application id that does not exist makes the token invalid. With no authorization id, the
    /// token is valid from here on. A missing authorization, an authorization whose status is not
    /// "valid", or an authorization whose application id no longer exists makes it invalid.
    /// </summary>
    private static bool HasInvalidReference(TokenSummary a, Dictionary<string, AuthorizationReference> authorizationsById, HashSet<string> applicationIds)
    {
        if (a.ApplicationId is not null && !applicationIds.Contains(a.ApplicationId))
            return true;

        if (a.AuthorizationId is null)
            return false;

        if (!authorizationsById.TryGetValue(a.AuthorizationId, out var b))
            return true;

        return b.Status != "valid" || (b.ApplicationId is not null && !applicationIds.Contains(b.ApplicationId));
    }

    private async Task<long> RevokeMatchingAsync(IAsyncEnumerable<AuthToken> tokens, CancellationToken cancellationToken)
    {
        // The matches are read fully before any update, so saving tokens never overlaps with the
        // enumeration of the source query.
        var unused = await tokens.ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var total = 0L;
        var errors = new List<Exception>();

        foreach (var token in unused)
        {
            // Cancellation is checked between tokens, and the resulting OperationCanceledException
            // is not collected. Tokens already saved stay revoked, and no count is returned.
            cancellationToken.ThrowIfCancellationRequested();

            // The status is set before saving, so a token whose update fails still shows "revoked"
            // in memory even though the database was not changed.
            token.Status = "revoked";
            try
            {
                await UpdateAsync(token, cancellationToken).ConfigureAwait(false);
                total++;
            }
            catch (Exception exception)
            {
                // Failures do not stop the loop, so one bad token does not block revoking the
                // rest. Cancellation raised inside UpdateAsync is collected here as an ordinary
                // error.
                errors.Add(exception);
            }
        }

        if (errors.Count != 0)
        {
            // If any update failed, the count of successful revocations is discarded and only the
            // exceptions reach the caller.
            throw new AggregateException(errors);
        }
        return total;
    }

    /// <summary>
    /// These are compact snapshots used only by PruneAsync, holding just the fields that the
    /// pruning rules read.
    /// </summary>
    private sealed record AuthorizationReference(string? Status, string? ApplicationId);

    private sealed record TokenSummary(string Id, string? Status, string? ReplacementId, bool Superseded, DateTime? CreationDate, DateTime? ExpirationDate, string? AuthorizationId, string? ApplicationId);

    private readonly AuthApplicationDatabase _applicationDatabase;

    private readonly AuthAuthorizationDatabase _authorizationDatabase;

    private readonly AuthTokenDatabase _tokenDatabase;

    /// <summary>
    /// Supplies the current UTC time for the expiration check in PruneAsync.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Used to resolve subject strings to token owners in FindAsync and FindBySubjectAsync.
    /// </summary>
    private readonly UserCache _userCache;
}
