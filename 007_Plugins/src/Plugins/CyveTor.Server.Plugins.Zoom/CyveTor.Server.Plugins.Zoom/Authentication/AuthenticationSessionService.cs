/*
 * Runs the browser side of Zoom's OAuth authorization-code flow. StartSession stores a session
 * under a newly generated state key and returns the authorize URL carrying that state.
 * HandleCallbackAsync later looks the session up by the returned state, removes it, and exchanges
 * the code for tokens. Sessions sit in an LRU cache created with a one-hour maxAge, so a callback
 * finds its session only if it is still in that cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;

    private readonly LruCache<string, AuthenticationSession> _sessions = new(maxAge: TimeSpan.FromHours(1));

    public AuthenticationSessionService(AuthenticationApi authenticationApi, ILogger<AuthenticationSessionService> logger, IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls)
    {
        _authenticationApi = authenticationApi;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _connectionUrls = connectionUrls;
    }

    public string StartSession(AuthenticationSession session)
    {
        var state = GetSessionKey();
        _sessions.Add(state, session);
        return $"https://zoom.us/oauth/authorize?response_type=code&client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&state={state}";
    }
    
    private string GetSessionKey()
    {
        // An active HTTP request is required, because the key is built from the request's
        // PathBase.
        if(_httpContextAccessor.HttpContext == null)
            throw new InvalidOperationException("HttpContext not set");
        
        var baseUrl = _httpContextAccessor.HttpContext.Request.PathBase.Add(new PathString("/" + _connectionUrls.ApiAction("callback")));
        // The state is the callback path under the current path base plus a new GUID, joined by a
        // comma. This gives each session a distinct key.
        return $"{baseUrl},{Guid.NewGuid()}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string? state, string? authorizationCode, CancellationToken cancellationToken)
    {
        if (_sessions.TryGetValue(state, out var session))
        {
            // Removing the session on lookup makes each state usable once.
            _sessions.Remove(state);
        }

        try
        {
            // An unknown or already used state yields a result holding only an error message.
            if (session == null)
                return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
            var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                session.Configuration.ClientId,
                session.Configuration.ClientSecret,
                session.Configuration.RedirectUri,
                authorizationCode!,
                cancellationToken);

            return new CallbackHandlerResult(session, tokens, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling callback from Zoom");
            // Any failure in the exchange is logged and returned as the exception message. The
            // session is still included.
            return new CallbackHandlerResult(session, null, ex.Message);
        }
    }
}
