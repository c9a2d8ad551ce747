using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyraRel.Tests.Stubs.Entra;

namespace CyraRel.Tests;

/// <summary>
/// A multi-method server whose administrator set up Entra ID sign-in against the stand-in tenant and linked their
/// own account to the tenant's account <see cref="Admin"/>.
/// </summary>
public sealed class EntraServer : IAsyncLifetime
{
    public const string ClientId = "cyrarel-web-app";
    public const string ClientSecret = "web-app-secret-0123456789";
    /// <summary>
    /// Registered with no secret. The exchange test expects ID tokens issued to this client to be
    /// accepted and ID tokens issued to ClientId to be refused.
    /// </summary>
    public const string NativeClientId = "cyvetor-desktop-app";

    public EntraAccount Admin { get; } = new("ada@contoso.example", "Ada Admin");
    public EntraAccount Jane { get; } = new("jane.doe@contoso.example", "Jane Doe");
    /// <summary>
    /// Set in InitializeAsync; the null-forgiving initial values hold only until then.
    /// </summary>
    public EntraStandIn Entra { get; private set; } = null!;
    public MultiMethodServer Server { get; private set; } = null!;
    public string AccessToken { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Entra = await EntraStandIn.StartAsync();
        Entra.Clients[ClientId] = ClientSecret;
        Entra.Clients[NativeClientId] = null;
        Entra.Accounts.AddRange([Admin, Jane]);
        Entra.SignedInAccount = Admin;
        var settings = new
        {
            web = new { authentication = new { methods = new { entra = new { instance = Entra.BaseAddress } } } },
            http = new { hostRewrites = new Dictionary<string, string> { [EntraStandIn.GraphHost] = $"{Entra.BaseAddress}/{EntraStandIn.GraphHost}" } }
        };
        // The addadmin command creates the administrator, whom later requests address as user 1.
        // The callback writes the settings file into the data folder before the server starts.
        Server = new MultiMethodServer(new ServerProcess($"addadmin -u {MultiMethodServer.Username} -p {MultiMethodServer.Password}",
            s => File.WriteAllText(Path.Combine(s.DataDir, "CyraRelSettings.json"), JsonSerializer.Serialize(settings))));
        await Server.InitializeAsync();
        // Authorizes, redeems the code and reads the tokens; every PostAsync call sends the access
        // token kept here.
        AccessToken = (await MultiMethodServer.ReadTokensAsync(await Server.RedeemCodeAsync(await Server.AuthorizeAsync()))).AccessToken;

        // These calls run after sign-in because each one needs the bearer token. The last call
        // links user 1 to the tenant account by its user principal name.
        await PostAsync("SaveEntraConfigurationRequest", new { tenantId = Entra.TenantId, clientId = ClientId, clientSecret = ClientSecret, nativeClientId = NativeClientId });
        await PostAsync("SaveSignInMethodEnabledRequest", new { methodType = "entra", enabled = true });
        await PostAsync("AddUserSignInMethodRequest", new { userId = 1, methodType = "entra", email = Admin.UserPrincipalName });
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Entra.DisposeAsync();
    }

    /// <summary>
    /// Sends a UI request as the administrator; gives the answer, which must be a success.
    /// </summary>
    public async Task<JsonElement> PostAsync(string requestName, object request)
    {
        var response = await Server.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + requestName)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AccessToken) },
            Content = JsonContent.Create(request)
        });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{requestName}: {(int)response.StatusCode} {body}");
        // An empty body gives a default JsonElement whose ValueKind is Undefined, so callers
        // cannot read properties from it.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Signs in at the stand-in as a desktop app of the tenant does, and gives the ID token issued to that app.
    /// </summary>
    public async Task<string> GetIdTokenAsync(string clientId, string? clientSecret)
    {
        // The verifier is 49 characters long, which is within the 43 to 128 characters that PKCE
        // requires.
        const string redirectUri = "http://127.0.0.1/desktop", verifier = "desktop-verifier-0123456789-0123456789-0123456789";
        // Redirects are off, so the authorize response's Location header, which carries the code,
        // is read instead of followed.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var tenant = $"{Entra.BaseAddress}/{Entra.TenantId}/oauth2/v2.0";
        // Builds the S256 challenge as the base64url form of the verifier's SHA-256 hash: standard
        // base64 without '=' padding, with '+' mapped to '-' and '/' to '_'.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var authorize = await client.GetAsync($"{tenant}/authorize?client_id={clientId}&response_type=code&scope=openid" +
                                              $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&code_challenge={challenge}&code_challenge_method=S256");
        // Takes the code from the redirect query: the text after code= up to the next '&'.
        var code = authorize.Headers.Location!.Query.Split("code=")[1].Split('&')[0];
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["client_id"] = clientId, ["code"] = code, ["redirect_uri"] = redirectUri,
            ["code_verifier"] = verifier
        };
        // The native desktop client sends no secret, so the web application's secret is added only
        // when one is given.
        if (clientSecret != null)
        {
            form["client_secret"] = clientSecret;
        }

        var token = await client.PostAsync($"{tenant}/token", new FormUrlEncodedContent(form));
        // Keeps only the ID token, whose audience is the clientId used; the exchange test depends
        // on that audience.
        return (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id_token").GetString()!;
    }
}

public class EntraSignInTests(EntraServer fixture) : IClassFixture<EntraServer>
{
    /// <summary>
    /// A shortcut to the server process of the shared fixture.
    /// </summary>
    private readonly ServerProcess _server = fixture.Server.Server;

    [Fact]
    public async Task Signing_in_with_microsoft_lets_the_browser_authorize_the_desktop_client()
    {
        // A separate client with redirects off, so each sign-in hop is followed here and the final
        // URI can be checked. Its handler keeps cookies, so the session from sign-in carries into
        // the authorize call below.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _server.Client.BaseAddress };
        var response = await browser.GetAsync("sign-in/entra");
        // Follows at most five redirects, resolving each Location against the request it answered.
        // The chain is expected to end at the server's root.
        for (var hops = 0; hops < 5 && response.StatusCode == HttpStatusCode.Redirect; hops++)
        {
            response = await browser.GetAsync(new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location!));
        }

        Assert.Equal($"{_server.Client.BaseAddress}", response.RequestMessage!.RequestUri!.ToString());
        // The same browser then authorizes the desktop client, and a successful roles request with
        // the resulting token shows that the Microsoft sign-in took effect.
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.Server.RedeemCodeAsync(await MultiMethodServer.AuthorizeAsync(browser)));
        Assert.Equal(HttpStatusCode.OK, (await fixture.Server.GetServerRolesAsync(tokens.AccessToken)).StatusCode);
    }

    [Fact]
    public async Task A_microsoft_id_token_of_the_desktop_app_is_exchanged_for_tokens()
    {
        // An ID token issued to the native client is exchanged for server tokens, and the roles
        // endpoint accepts the access token.
        var response = await ExchangeAsync(await fixture.GetIdTokenAsync(EntraServer.NativeClientId, null));
        var accessToken = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
        Assert.Equal(HttpStatusCode.OK, (await fixture.Server.GetServerRolesAsync(accessToken)).StatusCode);

        // An ID token issued to the web application has the wrong audience, so it is refused with
        // invalid_grant.
        var otherAudience = await ExchangeAsync(await fixture.GetIdTokenAsync(EntraServer.ClientId, EntraServer.ClientSecret));
        Assert.Equal(HttpStatusCode.BadRequest, otherAudience.StatusCode);
        Assert.Contains("invalid_grant", await otherAudience.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Directory_accounts_are_found_and_a_linked_profile_follows_the_directory()
    {
        var found = await fixture.PostAsync("SearchDirectoryAccountsRequest", new { methodType = "entra", query = "jane" });
        Assert.True(found.GetProperty("available").GetBoolean());
        Assert.Equal(fixture.Jane.UserPrincipalName, Assert.Single(found.GetProperty("accounts").EnumerateArray()).GetProperty("username").GetString());

        fixture.Admin.DisplayName = "Ada Lovelace";
        await fixture.PostAsync("SyncDirectoryUserMethodRequest", new { userId = 1, methodType = "entra" });
        Assert.Equal("Ada Lovelace", await GetEntraNameAsync());

        fixture.Admin.DisplayName = "Ada King";
        await fixture.PostAsync("SyncSignInMethodRequest", new { methodType = "entra" });
        Assert.Equal("Ada King", await GetEntraNameAsync());
    }

    [Fact]
    public async Task The_connection_test_tells_a_working_application_from_a_wrong_secret()
    {
        var working = await fixture.PostAsync("TestEntraConnectionRequest",
            new { tenantId = fixture.Entra.TenantId, clientId = EntraServer.ClientId, clientSecret = EntraServer.ClientSecret });
        var wrongSecret = await fixture.PostAsync("TestEntraConnectionRequest",
            new { tenantId = fixture.Entra.TenantId, clientId = EntraServer.ClientId, clientSecret = "wrong-secret" });

        // A working connection answers with no error property; the answer is shown as the message
        // if one appears.
        Assert.False(working.TryGetProperty("error", out _), working.ToString());
        // A wrong secret is reported with the error code unreadable.
        Assert.Equal("unreadable", wrongSecret.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Windows_sign_in_is_not_found_off_windows()
    {
        // On a non-Windows host the Windows sign-in path answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Client.GetAsync("sign-in/windows")).StatusCode);
    }

    /// <summary>
    /// Gives the name of user 1's Entra sign-in method. Single fails if the user has no Entra
    /// method or more than one.
    /// </summary>
    private async Task<string?> GetEntraNameAsync() =>
        (await fixture.PostAsync("GetUserSignInMethodsRequest", new { userId = 1 })).GetProperty("methods").EnumerateArray()
        .Single(m => m.GetProperty("methodType").GetString() == "entra").GetProperty("name").GetString();

    /// <summary>
    /// Exchanges an ID token at the token endpoint with the custom entra-token-exchange grant, as
    /// the desktop client, asking for openid and the API scope. The response is not checked here,
    /// so tests can assert failures.
    /// </summary>
    private Task<HttpResponseMessage> ExchangeAsync(string idToken) =>
        _server.Client.PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:cyvetor:entra-token-exchange", ["client_id"] = "cyvetorclient", ["subject_token"] = idToken,
            ["subject_token_type"] = "urn:ietf:params:oauth:token-type:id_token", ["scope"] = "openid cyvetor.api"
        }));
}
