/*
 * Keeps Zoom access tokens in memory, keyed by the refresh token they were issued with and stored
 * with their UTC expiry. A token is handed out only while more than five minutes of it remain, and
 * an entry found stale is removed during the lookup.
 */
using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class AccessTokenCache
{
    private readonly TimeProvider _timeProvider;
    
    private readonly LruCache<string, (string accessToken, DateTime expirationUtcTime)> _tokens = new(maxAge: TimeSpan.FromHours(1));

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
        if (_tokens.TryGetValue(refreshToken, out var value))
        {
            // expire it 5 minutes earlier
            var buffer = TimeSpan.FromMinutes(5);
            var now = _timeProvider.GetUtcDateTimeNow();
            // Example: with expiry 12:00 and now 11:56, the check compares against 12:01, so the
            // token is dropped and false is returned. At 11:54 the check uses 11:59 and the token
            // is still served.
            if (value.expirationUtcTime < now.Add(buffer))
            {
                _tokens.Remove(refreshToken);
                token = null;
                return false;
            }

            token = value.accessToken;
            return true;
        }

        token = null;
        return false;
    }
}
