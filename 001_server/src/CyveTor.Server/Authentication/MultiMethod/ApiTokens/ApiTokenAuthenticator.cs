/*
 * Maps a presented token value, or a token id, to the active user who owns it. A value is hashed
 * and looked up in the hash index, while an id is read from the token database. Both paths then
 * pass through the same expiry and user checks.
 */
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenAuthenticator(
    ApiTokenDatabase apiTokenDatabase,
    ApiTokenHashIndex apiTokenHashIndex,
    UserCache userCache,
    TimeProvider timeProvider)
{
    private readonly ApiTokenDatabase _apiTokenDatabase = apiTokenDatabase;
    private readonly ApiTokenHashIndex _apiTokenHashIndex = apiTokenHashIndex;
    private readonly UserCache _userCache = userCache;
    private readonly TimeProvider _timeProvider = timeProvider;

    public async Task<(ApiToken Token, ServerUser User)?> AuthenticateAsync(string value, CancellationToken cancellationToken)
    {
        // Only the hash is used for the lookup; the raw value is never compared with stored data.
        var token = await _apiTokenHashIndex.GetAsync(ApiTokenValue.Hash(value), cancellationToken);
        var user = ResolveUser(token);
        // Both parts must be present, otherwise the caller gets null rather than a partial tuple.
        return token is not null && user is not null ? (token, user) : null;
    }

    /// <summary>
    /// Applies the same checks as authenticating by value, so an expired token or an inactive owner
    /// yields null.
    /// </summary>
    public async Task<ServerUser?> ResolveUserAsync(string tokenId, CancellationToken cancellationToken)
    {
        var token = await _apiTokenDatabase.GetAsync(tokenId, cancellationToken);
        return ResolveUser(token);
    }

    // A disabled user's tokens must stop working, so the expiry
    // and active user checks have to run on every request.
    private ServerUser? ResolveUser(ApiToken? token)
    {
        if (token is null || token.IsExpired(_timeProvider.GetUtcDateTimeNow()))
        {
            return null;
        }

        var user = _userCache.Get(token.UserId);
        // The owner must be cached, be of type "MultiMethod" and be active; any other user type is
        // rejected.
        if (user is null || user.UserType != "MultiMethod" || user.ActiveStatus != UserActiveStatus.Active)
        {
            return null;
        }

        return user;
    }
}
