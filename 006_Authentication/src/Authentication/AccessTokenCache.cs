/*
 * Caches access tokens by the refresh token that produced them, so callers can reuse an access
 * token until shortly before it expires. Each entry carries its own expiry, and lookups treat
 * anything within five minutes of that expiry as stale.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AccessTokenCache
{
    private readonly TimeProvider _timeProvider;
    
    /// <summary>
    /// Built with no size limit and a one-hour maximum age, which is separate from each token's own
    /// expiry.
    /// </summary>
    private readonly LruCache<string, (string AccessToken, DateTime AccessTokenExpiresAt)> _tokens = new(maximumSize: null, maxAge: TimeSpan.FromHours(1));

    public AccessTokenCache(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
    {
        _tokens[refreshToken] = (accessToken, expirationUtcTime);
    }

    public bool TryGetValidToken(string refreshToken, out string? token)
    {
        if (_tokens.TryGetValue(refreshToken, out var tokenInfo))
        {
            // Pretend that token is expired 5 minutes before its expiration time
            if (tokenInfo.AccessTokenExpiresAt < _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Add(TimeSpan.FromMinutes(5)))
            {
                _tokens.Remove(refreshToken);
                token = null;
                return false;
            }

            token = tokenInfo.AccessToken;
            return true;
        }

        token = null;
        return false;
    }
}
