/*
 * Returns credentials for a refresh token. It reuses a cached access token while AccessTokenCache
 * still accepts it, and otherwise refreshes through AuthenticationApi and caches the new token.
 */
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache, TimeProvider timeProvider)
{
	private readonly AuthenticationApi _authenticationApi = authenticationApi;
	private readonly AccessTokenCache _accessTokenCache = accessTokenCache;
	private readonly TimeProvider _timeProvider = timeProvider;

	public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string refreshToken)
	{
		if (refreshToken == null)
		{
			throw new ArgumentNullException(nameof(refreshToken));
		}
		if (configuration == null)
		{
			throw new ArgumentNullException(nameof(configuration));
		}

		if (!_accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
		{
			var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId,
				configuration.ClientSecret, refreshToken).ConfigureAwait(false);
			// Expiry is now plus the lifetime in seconds; for example, now 10:00 with ExpiresIn
			// 3600 gives 11:00, which the cache treats as stale from 10:55.
			_accessTokenCache.Add(refreshToken, tokens.AccessToken,
				_timeProvider.GetUtcDateTimeNow().AddSeconds(tokens.ExpiresIn));
			return new Credentials(tokens.AccessToken, refreshToken);
		}

		return new Credentials(accessToken, refreshToken);
	}
}
