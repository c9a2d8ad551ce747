// Stand-in for the OAuth 2 servers of the plugins' services (Zoom, Google, Harvest, Atlassian, a Jira Server): registered apps,
// an authorize page that signs in one account and redirects with a code, and a token endpoint that exchanges codes
// and refresh tokens, checking a PKCE verifier where the code was asked for with a challenge (RFC 7636). Access tokens
// are unsigned JWTs naming the account in the claim "uid".
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace CyraRel.Tests.StandIns;

/// <summary>
/// One OAuth 2 server: apps by client id, the account that signs in at its authorize page and the scope it grants.
/// </summary>
public sealed class OAuthStandIn(string account, string? scope = null)
{
    private readonly ConcurrentDictionary<string, (string ClientId, string RedirectUri, string? Challenge)> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();

    public ConcurrentDictionary<string, string> Apps { get; } = new();

    public string Account => account;

    /// <summary>
    /// The authorize page: a known app and its redirect address get a code for the account.
    /// </summary>
    public IResult Authorize(HttpRequest request)
    {
        var (clientId, redirectUri) = (request.Query["client_id"].ToString(), request.Query["redirect_uri"].ToString());
        if (!Apps.ContainsKey(clientId))
        {
            return Results.BadRequest("unknown client_id");
        }

        var code = Guid.NewGuid().ToString("N");
        // Kept as S256 of the verifier, which a plain challenge is itself.
        var challenge = request.Query["code_challenge"].ToString() is { Length: > 0 } c ? request.Query["code_challenge_method"] == "S256" ? c : S256(c) : null;
        _codes[code] = (clientId, redirectUri, challenge);
        return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}" +
                                (scope == null ? "" : "&scope=" + Uri.EscapeDataString(scope)));
    }

    /// <summary>
    /// Exchanges a code (sent with the redirect address it was given for, and the verifier of its challenge) or a
    /// refresh token of the app; null for wrong credentials or grants.
    /// </summary>
    public object? Token(string? clientId, string? clientSecret, string? grantType, string? code, string? redirectUri, string? refreshToken,
        string? codeVerifier = null)
    {
        var valid = clientId != null && Apps.TryGetValue(clientId, out var secret) && secret == clientSecret && grantType switch
        {
            "authorization_code" => code != null && _codes.TryRemove(code, out var issued) && issued == (clientId, redirectUri ?? issued.RedirectUri,
                codeVerifier == null ? null : S256(codeVerifier)),
            "refresh_token" => refreshToken != null && _refreshTokens.TryRemove(refreshToken, out var owner) && owner == clientId,
            _ => false
        };
        if (!valid)
        {
            return null;
        }

        var accessToken = Base64Url("""{"alg":"none","typ":"JWT"}""") + "." + Base64Url(JsonSerializer.Serialize(new { uid = account, jti = Guid.NewGuid() })) + ".";
        var newRefreshToken = Guid.NewGuid().ToString("N");
        _accessTokens[accessToken] = account;
        _refreshTokens[newRefreshToken] = clientId!;
        return new { access_token = accessToken, token_type = "bearer", expires_in = 3600, refresh_token = newRefreshToken, scope };
    }

    /// <summary>
    /// Whether the request carries an access token this server gave.
    /// </summary>
    public bool IsAuthorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") && _accessTokens.ContainsKey(header["Bearer ".Length..]);

    private static string S256(string verifier) => System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
