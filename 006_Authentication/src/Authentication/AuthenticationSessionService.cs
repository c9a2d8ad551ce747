/*
 * Runs the browser side of the OAuth login. StartSession stores a pending session under a fresh
 * state key and returns the authorize URL. HandleCallbackAsync later finds that session by the
 * state the provider echoes back and trades the authorization code for credentials. Sessions live
 * in an in-memory cache and are removed on the first callback, so each state works once. Server
 * sites use PKCE with an S256 challenge, while cloud URLs carry no challenge.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using CyveTor.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;

    /// <summary>
    /// Built with no size limit and a one-hour maximum age for pending logins.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(maximumSize: null, maxAge: TimeSpan.FromHours(1));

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
        // 32 random bytes, Base64Url-encoded, give a 43-character verifier.
        var codeVerifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The verifier is stored before the URL is built so that the callback can send it to the
        // token endpoint.
        _sessions.Add(state, session with { CodeVerifier = codeVerifier });

        if (session.Configuration.IsCloud)
        {
            return
                "https://auth.atlassian.com/authorize" +
                "?audience=api.atlassian.com" +
                $"&client_id={session.Configuration.ClientId}" +
                "&scope=read%3Ajira-user%20read%3Ajira-work%20offline_access%20write%3Ajira-work" +
                $"&redirect_uri={session.Configuration.RedirectUri}" +
                $"&state={state}" +
                "&response_type=code" +
                "&prompt=consent";
        }
        
        // The challenge is the Base64Url SHA-256 of the verifier's ASCII bytes, matching the S256
        // method named in the URL.
        var pkceChallenege = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

        return $"{session.Configuration.ServerUrl}/rest/oauth2/latest/authorize?" +
                          $"client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&response_type=code" +
                          $"&scope=WRITE" +
                          $"&code_challenge={pkceChallenege}" +
                          $"&code_challenge_method=S256" +
                          $"&state={state}";
    }

    /// <summary>
    /// Throws outside an HTTP request, because the key is built from the current request's path
    /// base.
    /// </summary>
    private string GetSessionKey()
    {
        if (_httpContextAccessor.HttpContext is null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        // The key starts with the callback path under the app's path base, followed by a comma and
        // a new GUID, which makes each key unique.
        var redirectUrl = _httpContextAccessor.HttpContext.Request.PathBase.Add($"/{_connectionUrls.ApiAction("callback")}");

        return $"{redirectUrl},{Guid.NewGuid()}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string? state, string? authorizationCode, CancellationToken cancellationToken)
    {
        AuthenticationSession? session = null;

        // The entry is removed as soon as it is found, so each state is single-use even when the
        // token exchange later fails.
        if (_sessions.TryGetValue(state, out var s))
        {
            session = s;
            _sessions.Remove(state);
        }

        // Failures are logged and returned as a message in the result instead of being thrown, and
        // the session is still included when it was found.
        try
        {
            if (session == null)
            {
                return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
            }

            var credentials =
                            await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                                    session.Configuration.IsCloud, 
                                    session.Configuration.ServerUrl,
                                    session.Configuration.ClientId, 
                                    session.Configuration.ClientSecret, 
                                    session.Configuration.RedirectUri, 
                                    authorizationCode, 
                                    session.CodeVerifier,
                                    cancellationToken);

            return new CallbackHandlerResult(session, credentials, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling callback from Jira");

            return new CallbackHandlerResult(session, null, ex.Message);
        }
    }
}
