/*
 * Authenticates an API token value by hashing it, finding the token through the hash index, and
 * accepting it only when it is unexpired and its user is an active MultiMethod user. Lookups by
 * token id go through the database instead, but both paths end in ResolveUser, so expiry and user
 * rules stay identical.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenAuthenticator
{
    private readonly ApiTokenDatabase _apiTokenDatabase;
    private readonly ApiTokenHashIndex _apiTokenHashIndex;
    private readonly UserCache _userCache;
    private readonly TimeProvider _timeProvider;

    public ApiTokenAuthenticator(
        ApiTokenDatabase apiTokenDatabase,
        ApiTokenHashIndex apiTokenHashIndex,
        UserCache userCache,
        TimeProvider timeProvider)
    {
        _apiTokenDatabase = apiTokenDatabase;
        _apiTokenHashIndex = apiTokenHashIndex;
        _userCache = userCache;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns null when no token matches the hash or when ResolveUser rejects it. Only the hash of
    /// the raw value is used for the lookup.
    /// </summary>
    public async Task<(ApiToken, ServerUser)?> AuthenticateAsync(string value, CancellationToken cancellationToken)
    {
        var valueHash = ApiTokenValue.Hash(value);
        var token = await _apiTokenHashIndex.GetAsync(valueHash, cancellationToken).ConfigureAwait(false);
        var user = ResolveUser(token);

        return token != null && user != null ? (token, user) : null;
    }

    public async Task<ServerUser?> ResolveUserAsync(string tokenId, CancellationToken cancellationToken)
    {
        var token = await _apiTokenDatabase.GetAsync(tokenId, cancellationToken).ConfigureAwait(false);
        return ResolveUser(token);
    }

    private ServerUser? ResolveUser(ApiToken? token)
    {
        // Expiry is judged against the injected time provider's current UTC time. The pattern
        // below also rejects a user missing from the cache, because a null user fails the property
        // pattern.
        if (token == null || token.IsExpired(_timeProvider.GetUtcDateTimeNow()))
        {
            return null;
        }

        var user = _userCache.Get(token.UserId);
        if (user is not { UserType: "MultiMethod", ActiveStatus: ActiveStatus.Active })
        {
            return null;
        }

        return user;
    }
}
