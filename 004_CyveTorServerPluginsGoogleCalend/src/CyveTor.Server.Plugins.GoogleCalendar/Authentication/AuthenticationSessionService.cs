/*
 * Runs the browser side of the OAuth consent flow. StartSession stores a session under a generated
 * key and returns a Google authorization URL that carries the key as the state parameter. When
 * Google redirects back, HandleCallbackAsync finds the session by that state, removes it, and
 * exchanges the authorization code for tokens. Sessions sit in an LRU cache with a one-hour
 * maximum age. Failures are logged and returned inside the result rather than thrown.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationSessionService(
	AuthenticationApi authenticationApi,
	ILogger<AuthenticationSessionService> logger,
	IHttpContextAccessor httpContextAccessor,
	ConnectionUrls connectionUrls)
{
	private readonly AuthenticationApi _authenticationApi = authenticationApi;
	private readonly ILogger<AuthenticationSessionService> _logger = logger;
	private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
	private readonly ConnectionUrls _connectionUrls = connectionUrls;

	private readonly LruCache<string, AuthenticationSession> _sessions = new(maxAge: TimeSpan.FromHours(1));

	public string StartSession(AuthenticationSession session)
	{
		var sessionKey = GetSessionKey();
		_sessions.Add(sessionKey, session);

		var authenticationUrl =
			"https://accounts.google.com/o/oauth2/v2/auth?scope=https://www.googleapis.com/auth/calendar.readonly&access_type=offline&response_type=code" +
			$"&redirect_uri={session.Configuration.RedirectUri}" +
			$"&client_id={session.Configuration.ClientId}" +
			$"&state={sessionKey}&prompt=consent";
		return authenticationUrl;
	}

	/// <summary>
	/// Must run inside a request, since the path base comes from the current HttpContext; the key
	/// is the callback path, a comma, and a new GUID.
	/// </summary>
	private string GetSessionKey()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		var callbackPath = (string)_httpContextAccessor.HttpContext.Request.PathBase
			.Add("/" + _connectionUrls.ApiAction("callback"));
		return $"{callbackPath},{Guid.NewGuid()}";
	}

	public async Task<CallbackHandlerResult> HandleCallbackAsync(
		string state, string? authorizationCode, CancellationToken cancellationToken)
	{
		AuthenticationSession? session = null;
		// Removing the entry on lookup means a second callback with the same state finds nothing
		// and gets an error result.
		if (_sessions.TryGetValue(state, out session))
		{
			_sessions.Remove(state);
		}

		try
		{
			if (session == null)
			{
				return new CallbackHandlerResult(null, null, $"Could not find session with state: {state}");
			}
			var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
				session.Configuration.ClientId, session.Configuration.ClientSecret,
				session.Configuration.RedirectUri, authorizationCode, cancellationToken);
			return new CallbackHandlerResult(session, tokens, null);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error handling callback from Google Calendar");
			// The session, if one was found, is returned alongside the error message.
			return new CallbackHandlerResult(session, null, ex.Message);
		}
	}
}
