/*
 * StartSession stores the session under a fresh state and builds Harvest's authorize address.
 * HandleCallbackAsync looks the state up, removes it, and exchanges the code for tokens. Each
 * state works only once, and a callback after the hour has passed or after an earlier use gets a
 * "could not find session" result. Exchange failures, including a missing code, are logged and
 * returned as an error message rather than thrown.
 */
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

/// <summary>
/// Runs Harvest's OAuth sign-in: a started session is kept for an hour under the state sent to Harvest, and the
/// callback with that state exchanges the authorization code for tokens.
/// </summary>
public class AuthenticationSessionService(
    AuthenticationApi authenticationApi,
    ILogger<AuthenticationSessionService> logger,
    IHttpContextAccessor httpContextAccessor,
    ConnectionUrls connectionUrls)
{
    /// <summary>
    /// Sessions older than an hour drop out, which limits how long a user can take to finish
    /// signing in.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(maxAge: TimeSpan.FromHours(1));

    /// <summary>
    /// Starts the session and gives Harvest's authorization address to send the browser to.
    /// </summary>
    public string StartSession(AuthenticationSession session)
    {
        var request = httpContextAccessor.HttpContext?.Request ?? throw new InvalidOperationException("HttpContext not set");
        // The state is the callback action's path under the request's PathBase, then a comma, then
        // a new GUID that makes each state unique.
        var state = $"{request.PathBase.Add("/" + connectionUrls.ApiAction("callback"))},{Guid.NewGuid()}";
        _sessions.Add(state, session);
        // Every value is URL-escaped, so a state containing slashes and a comma comes back
        // unchanged.
        return "https://id.getharvest.com/oauth2/authorize?response_type=code" +
               $"&client_id={Uri.EscapeDataString(session.Configuration.ClientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(session.Configuration.RedirectUri)}" +
               $"&state={Uri.EscapeDataString(state)}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string? state, string? authorizationCode, CancellationToken cancellationToken)
    {
        // A missing or unknown state returns no session and no tokens, only the message.
        if (state is null || !_sessions.TryGetValue(state, out var session))
        {
            return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
        }
        // The state is removed before the exchange, so even a failed exchange uses it up and the
        // user must start the sign-in again.
        _sessions.Remove(state);

        try
        {
            // A null code throws inside the try, so it too becomes an error result with the
            // session attached.
            var tokens = await authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(session.Configuration.ClientId,
                session.Configuration.ClientSecret, session.Configuration.RedirectUri,
                authorizationCode ?? throw new ArgumentNullException(nameof(authorizationCode)), cancellationToken).ConfigureAwait(false);
            return new CallbackHandlerResult(session, tokens, null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling callback from Harvest");
            // Carries the session along with the exception's message, so the result still says
            // which sign-in failed.
            return new CallbackHandlerResult(session, null, ex.Message);
        }
    }
}
