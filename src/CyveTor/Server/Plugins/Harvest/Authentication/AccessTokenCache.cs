/*
 * Add records an access token and its UTC expiry under the refresh token it came from.
 * TryGetValidToken hands the token back while it is still valid and otherwise reports a miss,
 * which leaves the refresh to the caller.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

/// <summary>
/// Keeps Harvest access tokens by their refresh token until 5 minutes before they expire.
/// </summary>
public class AccessTokenCache(TimeProvider timeProvider)
{
    /// <summary>
    /// Entries also drop out after an hour, even if their expiry is later.
    /// </summary>
    private readonly LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)> _tokens = new(maxAge: TimeSpan.FromHours(1));

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime) =>
        _tokens[refreshToken] = (accessToken, expirationUtcTime);

    public bool TryGetValidToken(string refreshToken, out string? token)
    {
        // For example, a token expiring at 10:10 and checked at 10:06 gives null, because 10:06
        // plus five minutes is past 10:10.
        token = _tokens.TryGetValue(refreshToken, out var value) && value.ExpirationUtcTime > timeProvider.GetUtcNow().UtcDateTime.AddMinutes(5)
            ? value.AccessToken
            : null;
        return token != null;
    }
}
