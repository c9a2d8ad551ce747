/*
 * Returns usable Jira credentials for a stored refresh token. A cached access token is reused
 * while still valid. Otherwise the token endpoint is called and the result is cached.
 */
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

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

    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string cloudId, string refreshToken)
    {
        if (refreshToken == null)
        {
            throw new ArgumentNullException(nameof(refreshToken));
        }

        if (configuration is null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // On a cache hit no network call happens, and the caller's cloudId and refresh token are
        // returned unchanged.
        if (!_accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
        {
            var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.IsCloud, configuration.ServerUrl, configuration.ClientId, configuration.ClientSecret, refreshToken).ConfigureAwait(false);

            if (tokens is null)
            {
                throw new ArgumentNullException(nameof(tokens));
            }

            // The entry is cached under the refresh token from the response, which may differ from
            // the one passed in, so callers must keep Credentials.RefreshToken for the next call.
            // Example: ExpiresInSeconds 3600 at 10:00 gives an expiry of 11:00.
            _accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).AddSeconds(tokens.ExpiresInSeconds));

            // On this path the cloud id comes from the API response, not from the cloudId
            // argument.
            return new Credentials(tokens.AccessToken, tokens.RefreshToken, tokens.CloudId);
        }

        return new Credentials(accessToken, refreshToken, cloudId);
    }
}
