/*
 * Returns usable Zoom credentials for a refresh token. A still-valid access token is served from
 * the cache; otherwise the service refreshes through AuthenticationApi and caches the new token
 * with its computed expiry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class AuthenticationService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly AccessTokenCache _accessTokenCache;
    private readonly TimeProvider _timeProvider;

    public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache, TimeProvider timeProvider)
    {
        _authenticationApi = authenticationApi;
        _accessTokenCache = accessTokenCache;
        _timeProvider = timeProvider;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string refreshToken)
    {
        if (refreshToken == null)
            throw new ArgumentNullException(nameof(refreshToken));
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        // A cache miss and a token within five minutes of expiry both lead to a refresh.
        if (!_accessTokenCache.TryGetValidToken(refreshToken, out var cachedAccessToken))
        {
            var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken, CancellationToken.None).ConfigureAwait(false);
            // Expiry is now plus ExpiresIn seconds, so 3600 gives one hour ahead. The entry is
            // keyed by the refresh token Zoom returned, and later lookups hit only when that new
            // token is passed in. Credentials hands it back to the caller.
            _accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, _timeProvider.GetUtcDateTimeNow().AddSeconds(tokens.ExpiresIn));
            return new Credentials(tokens.AccessToken, tokens.RefreshToken);
        }

        return new Credentials(cachedAccessToken, refreshToken);
    }
}
