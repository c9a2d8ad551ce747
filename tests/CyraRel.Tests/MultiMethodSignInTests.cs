/*
 * Tests of authorization-code sign-in with PKCE, token refresh, replay handling, revocation and
 * API tokens, all against one server process whose administrator is added by the addadmin command.
 * MultiMethodServer signs in with the password through an HttpClient that keeps cookies and does
 * not follow redirects. It reads the code from the /connect/authorize redirect and redeems or
 * refreshes it at /connect/token, adding the client id to every form. ReadTokensAsync asserts
 * success and returns the token pair. McpServer reuses these helpers to obtain its own tokens.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// A new server (so on the multi-method sign-in system) whose administrator was added from the command line.
/// </summary>
public sealed class MultiMethodServer : IAsyncLifetime
{
    /// <summary>
    /// These credentials are passed to addadmin by the constructor and reused by the password
    /// sign-in in AuthorizeAsync.
    /// </summary>
    public const string Username = "admin@example.com";
    public const string Password = "Secret-Pass-123";
    /// <summary>
    /// PKCE code verifier: AuthorizeAsync derives the challenge from it and RedeemCodeAsync sends
    /// it by default, so a redemption only matches when both use it.
    /// </summary>
    private const string Verifier = "verifier-0123456789-0123456789-0123456789-0123456789";

    /// <summary>
    /// The administrator is created at process start, before any request is made.
    /// </summary>
    public MultiMethodServer() : this(new ServerProcess($"addadmin -u {Username} -p {Password}"))
    {
    }

    internal MultiMethodServer(ServerProcess server) => Server = server;

    public ServerProcess Server { get; }

    /// <summary>
    /// Every helper needs the process to be listening, so this must finish first.
    /// </summary>
    public Task InitializeAsync() => Server.WaitUntilListeningAsync();

    public static async Task<(string AccessToken, string RefreshToken)> ReadTokensAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The body serves as the assertion message, so a refused token request shows the server's
        // error text.
        Assert.True(response.IsSuccessStatusCode, body);
        var json = JsonDocument.Parse(body).RootElement;
        return (json.GetProperty("access_token").GetString()!, json.GetProperty("refresh_token").GetString()!);
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs in with the password and goes through /connect/authorize as the desktop client does; gives the code.
    /// </summary>
    public async Task<string> AuthorizeAsync()
    {
        // Redirects are not followed so the authorize redirect can be inspected, and the default
        // handler keeps the sign-in cookie for the next call.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Server.Client.BaseAddress };
        var signIn = await browser.PostAsJsonAsync("ui-api/requests/SignInWithPasswordRequest", new { email = Username, password = Password });
        // A result of 0 means the password sign-in succeeded.
        Assert.Equal(0, (await signIn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetInt32());
        return await AuthorizeAsync(browser);
    }

    /// <summary>
    /// Goes through /connect/authorize with a browser that is signed in already; gives the code.
    /// </summary>
    public static async Task<string> AuthorizeAsync(HttpClient browser)
    {
        // S256 challenge: the SHA-256 of the ASCII verifier in base64url, with padding removed,
        // '+' turned into '-' and '/' into '_'.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var authorize = await browser.GetAsync("connect/authorize?client_id=cyvetorclient&redirect_uri=http%3A%2F%2F127.0.0.1%2F&response_type=code" +
                                               $"&scope=openid%20cyvetor.api%20offline_access&code_challenge={challenge}&code_challenge_method=S256&account_chosen=1");
        // A redirect instead of a sign-in page shows that the browser's session was accepted.
        Assert.Equal(HttpStatusCode.Redirect, authorize.StatusCode);
        // The query is split into name/value pairs, which throws if the redirect carries no query
        // parameters.
        var query = authorize.Headers.Location!.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        // The code is unescaped only after splitting, so escaped characters inside it do not
        // disturb the split.
        return Uri.UnescapeDataString(query["code"]);
    }

    /// <summary>
    /// A caller can pass another verifier to check that the mismatch is refused.
    /// </summary>
    public Task<HttpResponseMessage> RedeemCodeAsync(string code, string verifier = Verifier) =>
        TokenAsync(new() { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = "http://127.0.0.1/", ["code_verifier"] = verifier });

    public Task<HttpResponseMessage> RefreshAsync(string refreshToken) =>
        TokenAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken });

    /// <summary>
    /// Authorization is set on this request only, so the shared client carries no default
    /// credentials.
    /// </summary>
    public Task<HttpResponseMessage> GetServerRolesAsync(string bearerToken) =>
        Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/GetServerRolesRequest")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", bearerToken) },
            Content = JsonContent.Create(new { })
        });

    /// <summary>
    /// The client id is written into the caller's dictionary before posting.
    /// </summary>
    private Task<HttpResponseMessage> TokenAsync(Dictionary<string, string> form)
    {
        form["client_id"] = "cyvetorclient";
        return Server.Client.PostAsync("connect/token", new FormUrlEncodedContent(form));
    }
}

public class MultiMethodSignInTests(MultiMethodServer fixture) : IClassFixture<MultiMethodServer>
{
    [Fact]
    public async Task The_authorization_code_flow_gives_tokens_that_ui_requests_accept()
    {
        // An access token from redemption and one from a refresh must each open a ui request.
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));
        Assert.Equal(HttpStatusCode.OK, (await fixture.GetServerRolesAsync(tokens.AccessToken)).StatusCode);

        var refreshed = await MultiMethodServer.ReadTokensAsync(await fixture.RefreshAsync(tokens.RefreshToken));
        Assert.Equal(HttpStatusCode.OK, (await fixture.GetServerRolesAsync(refreshed.AccessToken)).StatusCode);
    }

    [Fact]
    public async Task A_wrong_code_verifier_is_refused()
    {
        // The code was issued for the challenge of Verifier, so redeeming it with another verifier
        // must fail with invalid_grant.
        var response = await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync(), "another-verifier-0123456789-0123456789-0123456789");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("invalid_grant", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_replayed_refresh_token_revokes_its_whole_family()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));
        var renewed = await MultiMethodServer.ReadTokensAsync(await fixture.RefreshAsync(tokens.RefreshToken));
        // A retry with the old token while its renewal is unused is a lost answer, not a replay.
        var retried = await MultiMethodServer.ReadTokensAsync(await fixture.RefreshAsync(tokens.RefreshToken));

        // Presenting the renewed token after the second use of the old one is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.RefreshAsync(renewed.RefreshToken)).StatusCode);
        // The retried token, from the same family, is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.RefreshAsync(retried.RefreshToken)).StatusCode);
    }

    [Fact]
    public async Task A_revoked_refresh_token_is_refused()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));
        var revoked = await fixture.Server.Client.PostAsync("connect/revoke", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["token"] = tokens.RefreshToken, ["token_type_hint"] = "refresh_token", ["client_id"] = "cyvetorclient" }));

        Assert.Equal(HttpStatusCode.OK, revoked.StatusCode);
        // Once revocation answers 200, the revoked refresh token can no longer be refreshed.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.RefreshAsync(tokens.RefreshToken)).StatusCode);
    }

    [Fact]
    public async Task An_api_token_made_through_a_ui_request_authenticates_until_deleted()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));
        // Created with the OAuth access token; the reply holds the token's secret in value and its
        // id under token.tokenId.
        var created = await fixture.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/CreateApiTokenRequest")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken) },
            Content = JsonContent.Create(new { userId = 1, tokenName = "ci" })
        });
        var json = await created.Content.ReadFromJsonAsync<JsonElement>();
        var apiToken = json.GetProperty("value").GetString()!;
        // The API token alone authenticates a ui request.
        Assert.Equal(HttpStatusCode.OK, (await fixture.GetServerRolesAsync(apiToken)).StatusCode);

        await fixture.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/DeleteApiTokenRequest")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken) },
            Content = JsonContent.Create(new { tokenId = json.GetProperty("token").GetProperty("tokenId").GetString() })
        });
        // After the delete the same API token is answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.GetServerRolesAsync(apiToken)).StatusCode);
    }
}
