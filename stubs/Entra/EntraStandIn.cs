// Stand-in for Microsoft Entra ID (login.microsoftonline.com: the OpenID Connect discovery document, signing keys,
// authorize and token endpoints of one tenant) and Microsoft Graph (graph.microsoft.com/v1.0: the user reads CyraRel
// makes), for tests. Its tokens are RS256 JWTs signed with its own key; authorize signs in SignedInAccount at once.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;

namespace CyraRel.Tests.Stubs.Entra;

/// <summary>
/// One Entra tenant with its registered applications and users, and Microsoft Graph over those users, on 127.0.0.1.
/// </summary>
public sealed class EntraStandIn : IAsyncDisposable
{
    public const string GraphHost = "graph.microsoft.com";
    private const string GraphAudience = "https://graph.microsoft.com";

    private static readonly Regex StartsWithTerm =
        new(@"^startsWith\((displayName|userPrincipalName|mail),'((?:[^']|'')*)'\)$", RegexOptions.IgnoreCase);

    private readonly RSA _key = RSA.Create(2048);
    private readonly string _keyId = Guid.NewGuid().ToString("N");
    private readonly ConcurrentDictionary<string, CodeGrant> _codes = new();
    private readonly WebApplication _app;

    private EntraStandIn()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();

        var tenant = $"/{TenantId:D}";
        _app.MapGet(tenant + "/v2.0/.well-known/openid-configuration", () => Results.Json(new
        {
            issuer = Issuer,
            authorization_endpoint = $"{BaseAddress}{tenant}/oauth2/v2.0/authorize",
            token_endpoint = $"{BaseAddress}{tenant}/oauth2/v2.0/token",
            jwks_uri = $"{BaseAddress}{tenant}/discovery/v2.0/keys",
            response_types_supported = new[] { "code" },
            subject_types_supported = new[] { "pairwise" },
            id_token_signing_alg_values_supported = new[] { "RS256" },
            scopes_supported = new[] { "openid", "profile", "email", "offline_access" }
        }));
        _app.MapGet(tenant + "/discovery/v2.0/keys", () =>
        {
            var key = _key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _keyId,
                n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } });
        });
        _app.MapGet(tenant + "/oauth2/v2.0/authorize", Authorize);
        _app.MapPost(tenant + "/oauth2/v2.0/token", TokenAsync);

        var graph = _app.MapGroup($"/{GraphHost}/v1.0").AddEndpointFilter(async (context, next) =>
            IsGraphToken(context.HttpContext.Request)
                ? await next(context)
                : GraphError(StatusCodes.Status401Unauthorized, "InvalidAuthenticationToken", "Access token is missing or invalid."));
        graph.MapGet("/users", ListUsers);
        graph.MapGet("/users/{key}", (string key, HttpRequest request) =>
            Accounts.FirstOrDefault(a => a.Id == key || string.Equals(a.UserPrincipalName, key, StringComparison.OrdinalIgnoreCase)) is { } account
                ? Results.Json(Select(account, request))
                : GraphError(StatusCodes.Status404NotFound, "Request_ResourceNotFound", $"Resource '{key}' does not exist."));
        graph.MapPost("/directoryObjects/getByIds", async (HttpRequest request) =>
        {
            var ids = (await request.ReadFromJsonAsync<JsonElement>()).GetProperty("ids").EnumerateArray().Select(i => i.GetString()).ToHashSet();
            return Results.Json(new { value = Accounts.Where(a => ids.Contains(a.Id)).Select(a => Select(a, request)) });
        });
    }

    public Guid TenantId { get; } = Guid.NewGuid();

    /// <summary>The registered applications: client ID and secret (null for a public client).</summary>
    public ConcurrentDictionary<string, string?> Clients { get; } = new();

    public List<EntraAccount> Accounts { get; } = [];

    /// <summary>The account signed in at the authorize endpoint; none answers access_denied.</summary>
    public EntraAccount? SignedInAccount { get; set; }

    public string BaseAddress { get; private set; } = "";

    private string Issuer => $"{BaseAddress}/{TenantId:D}/v2.0";

    public static async Task<EntraStandIn> StartAsync()
    {
        var standIn = new EntraStandIn();
        await standIn._app.StartAsync();
        standIn.BaseAddress = standIn._app.Urls.First();
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        _key.Dispose();
    }

    private IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        string? clientId = query["client_id"], redirectUri = query["redirect_uri"], challenge = query["code_challenge"];
        // Any non-empty redirect URI is accepted, whereas Entra ID allows only the application's
        // registered redirect URIs.
        if (clientId == null || !Clients.ContainsKey(clientId) || string.IsNullOrEmpty(redirectUri))
        {
            return Results.BadRequest("AADSTS700016: the application or its redirect URI is unknown.");
        }

        var answer = new Dictionary<string, string?> { ["state"] = query["state"] };
        if (query["response_type"] != "code" || challenge != null && query["code_challenge_method"] != "S256")
        {
            answer["error"] = "invalid_request";
        }
        else if (SignedInAccount is not { AccountEnabled: true } account)
        {
            answer["error"] = "access_denied";
        }
        else
        {
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _codes[code] = new CodeGrant(clientId, redirectUri, query["nonce"], challenge, account, DateTimeOffset.UtcNow.AddMinutes(10));
            answer["code"] = code;
        }

        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        string? clientId = form["client_id"];
        if (clientId == null || !Clients.TryGetValue(clientId, out var secret) || secret != null && secret != form["client_secret"])
        {
            return OAuthError("invalid_client", "The client is unknown or its secret is wrong.", StatusCodes.Status401Unauthorized);
        }

        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!_codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != clientId ||
                    grant.RedirectUri != form["redirect_uri"] || grant.Expires < DateTimeOffset.UtcNow)
                {
                    return OAuthError("invalid_grant", "The code is unknown, used, expired or not issued to this client.");
                }

                if (grant.CodeChallenge != null && grant.CodeChallenge !=
                    Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                {
                    return OAuthError("invalid_grant", "The code verifier does not match the code challenge.");
                }

                var idClaims = AccountClaims(grant.Account);
                idClaims["nonce"] = grant.Nonce;
                // No refresh token is issued even when offline_access is asked for, and the
                // requested scopes are not checked, unlike Entra ID.
                return Results.Json(new
                {
                    token_type = "Bearer", expires_in = 3600,
                    access_token = Sign(GraphAudience, AccountClaims(grant.Account)), id_token = Sign(clientId, idClaims)
                });
            case "client_credentials" when secret != null:
                // Only the Graph .default scope is accepted, whereas Entra ID also issues
                // client-credential tokens for other resources.
                return form["scope"] == GraphAudience + "/.default"
                    ? Results.Json(new { token_type = "Bearer", expires_in = 3600,
                        access_token = Sign(GraphAudience, new() { ["azp"] = clientId, ["roles"] = new[] { "User.Read.All" } }) })
                    : OAuthError("invalid_scope", "Only the Microsoft Graph .default scope is offered.");
            default:
                return OAuthError("unsupported_grant_type", "The grant type is not supported for this client.");
        }
    }

    private IResult ListUsers(HttpRequest request)
    {
        IEnumerable<EntraAccount> accounts = Accounts;
        if (request.Query["$filter"].FirstOrDefault() is { } filter)
        {
            // Only startsWith on displayName, userPrincipalName or mail, joined by " or ", is
            // understood; other filters such as eq give 400 here but work in Graph.
            var terms = filter.Split(" or ").Select(term => StartsWithTerm.Match(term.Trim())).ToArray();
            if (terms.Any(term => !term.Success))
            {
                return GraphError(StatusCodes.Status400BadRequest, "BadRequest", $"Unsupported filter: {filter}");
            }

            accounts = accounts.Where(account => terms.Any(term =>
                (account.ToGraphUser().First(p => string.Equals(p.Key, term.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value as string ?? "")
                .StartsWith(term.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase)));
        }

        // No @odata.nextLink is returned, so accounts past the first page cannot be reached,
        // whereas Graph pages through them.
        var top = int.TryParse(request.Query["$top"], out var count) ? count : 100;
        return Results.Json(new { value = accounts.Take(top).Select(a => Select(a, request)) });
    }

    private bool IsGraphToken(HttpRequest request)
    {
        var parts = request.Headers.Authorization.ToString().Split(' ', 2) is ["Bearer", var token] ? token.Split('.') : [];
        try
        {
            // Only the signature, audience and expiry are checked, not roles or scopes, whereas
            // Graph refuses calls the token lacks permission for.
            if (parts.Length != 3 || !_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                    Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return false;
            }

            var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement;
            return payload.GetProperty("aud").GetString() == GraphAudience &&
                   payload.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private string Sign(string audience, Dictionary<string, object?> claims)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        claims["iss"] = Issuer;
        claims["aud"] = audience;
        claims["tid"] = TenantId.ToString("D");
        claims["ver"] = "2.0";
        (claims["iat"], claims["nbf"], claims["exp"]) = (now, now, now + 3600);
        var content = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = _keyId })) + "." +
                      Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return content + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// The subject equals the object id here; in Entra ID the sub claim is pairwise and differs per
    /// application.
    /// </summary>
    private static Dictionary<string, object?> AccountClaims(EntraAccount account) => new()
    {
        ["sub"] = account.Id, ["oid"] = account.Id, ["preferred_username"] = account.UserPrincipalName,
        ["email"] = account.Mail, ["name"] = account.DisplayName
    };

    private static Dictionary<string, object?> Select(EntraAccount account, HttpRequest request)
    {
        var user = account.ToGraphUser();
        var select = request.Query["$select"].ToString();
        return select.Length == 0 ? user : select.Split(',').Where(user.ContainsKey).ToDictionary(p => p, p => user[p]);
    }

    private static IResult OAuthError(string error, string description, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { error, error_description = description }, statusCode: status);

    private static IResult GraphError(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private sealed record CodeGrant(string ClientId, string RedirectUri, string? Nonce, string? CodeChallenge, EntraAccount Account,
        DateTimeOffset Expires);
}
