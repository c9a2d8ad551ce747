/*
 * Keeps access tokens keyed by the refresh token that produced them, each with its UTC expiry, in
 * an LRU cache created with a one-hour maximum age. A lookup rejects and evicts any token within
 * five minutes of expiry.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class AccessTokenCache(TimeProvider timeProvider)
{
	private readonly TimeProvider _timeProvider = timeProvider;
	private readonly LruCache<string, (string AccessToken, DateTime ExpirationTime)> _tokens = new(maxAge: TimeSpan.FromHours(1));

	public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
	{
		_tokens[refreshToken] = (accessToken, expirationUtcTime);
	}

	public bool TryGetValidToken(string refreshToken, out string? token)
	{
		if (_tokens.TryGetValue(refreshToken, out var value))
		{
			var bufferTime = TimeSpan.FromMinutes(5);
			var now = _timeProvider.GetUtcDateTimeNow();
			// Example: expiry 10:04 and now 10:00 gives 10:04 < 10:05, so the token is dropped and
			// the caller must refresh.
			if (value.ExpirationTime < now.Add(bufferTime))
			{
				_tokens.Remove(refreshToken);
				token = null;
				return false;
			}
			else
			{
				token = value.AccessToken;
				return true;
			}
		}
		else
		{
			token = null;
			return false;
		}
	}
}
