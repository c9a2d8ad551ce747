/*
 * Tests of the password sign-in system: a password grant at api/token, a cookie web sign-in at
 * ui-api/account/login, the password policy, the one-user limit without a licence, default roles,
 * and the absence of OpenID discovery. PasswordSignInServer starts a process with an administrator
 * added by addadmin and writes a settings file into its data folder that selects this
 * authentication type. PasswordSignInTests and DefaultRoleTests each get their own fixture
 * instance, and so their own server, so archiving the administrator in one cannot affect the
 * other.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// A server on the CyveTor sign-in system whose administrator was added from the command line.
/// </summary>
public sealed class PasswordSignInServer : IAsyncLifetime
{
    /// <summary>
    /// These credentials are given to addadmin and used by every sign-in helper in this file.
    /// </summary>
    public const string Username = "admin@example.com";
    public const string Password = "Secret-Pass-123";

    /// <summary>
    /// The callback writes CyraRelSettings.json into the process's data folder to choose the
    /// authentication type.
    /// </summary>
    public ServerProcess Server { get; } = new($"addadmin -u {Username} -p {Password}",
        s => File.WriteAllText(Path.Combine(s.DataDir, "CyraRelSettings.json"), """{ "web": { "authentication": { "type": "CyveTor" } } }"""));

    public Task InitializeAsync() => Server.WaitUntilListeningAsync();

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Password grant at api/token that asks for JSON; the tests read the token from a token
    /// property.
    /// </summary>
    public Task<HttpResponseMessage> RequestTokenAsync(string password) =>
        Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "api/token")
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "password", ["username"] = Username, ["password"] = password })
        });
}

public class PasswordSignInTests(PasswordSignInServer fixture) : IClassFixture<PasswordSignInServer>
{
    /// <summary>
    /// Every test here talks to the fixture's single server.
    /// </summary>
    private readonly ServerProcess _server = fixture.Server;

    [Fact]
    public async Task A_desktop_client_token_opens_the_api()
    {
        var response = await fixture.RequestTokenAsync(PasswordSignInServer.Password);
        response.EnsureSuccessStatusCode();
        // The token from the password grant is sent as a Bearer header to the timeline API.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

        Assert.Equal(HttpStatusCode.OK, (await GetTimelinesAsync(token)).StatusCode);
        // A request with no Authorization header gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetTimelinesAsync(null)).StatusCode);
        // A wrong password at the grant gets 400, not 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.RequestTokenAsync("Wrong-Pass-123")).StatusCode);
    }

    [Fact]
    public async Task Web_sign_in_opens_the_administration_requests()
    {
        // A new client with the default handler keeps the sign-in cookie, so later requests from
        // it are authenticated by that cookie.
        using var browser = new HttpClient { BaseAddress = _server.Client.BaseAddress };

        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.PostAsJsonAsync("ui-api/requests/GetServerRolesRequest", new { })).StatusCode);
        // A wrong password at the web sign-in gets 401 and sets no session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SignInAsync(browser, "Wrong-Pass-123")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SignInAsync(browser, PasswordSignInServer.Password)).StatusCode);

        var roles = await browser.PostAsJsonAsync("ui-api/requests/GetServerRolesRequest", new { });
        Assert.Equal(HttpStatusCode.OK, roles.StatusCode);
        // The administrator's role list includes the regular user role.
        Assert.Contains("Regular user", await roles.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_password_policy_and_the_user_limit_hold()
    {
        using var browser = new HttpClient { BaseAddress = _server.Client.BaseAddress };
        await SignInAsync(browser, PasswordSignInServer.Password);

        // The policy result is reported as success false in the body, not as an HTTP error status.
        var validation = await browser.PostAsJsonAsync("ui-api/account/validatePassword", new { password = "abc" });
        Assert.False((await validation.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Without a licence one active user is allowed: the administrator.
        var added = await browser.PostAsJsonAsync("ui-api/requests/AddPasswordUserRequest",
            new { username = "bob@example.com", displayName = "Bob", roleIds = Array.Empty<int>(), teamIds = Array.Empty<int>() });
        // Adding a second active user is refused with licenseLimitReached in the body.
        Assert.Equal(HttpStatusCode.BadRequest, added.StatusCode);
        Assert.Contains("licenseLimitReached", await added.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_multi_method_endpoints_are_closed_under_another_sign_in_system()
    {
        // Discovery answers 404 while this sign-in system is selected.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Client.GetAsync(".well-known/openid-configuration")).StatusCode);
    }

    private static Task<HttpResponseMessage> SignInAsync(HttpClient browser, string password) =>
        browser.PostAsJsonAsync("ui-api/account/login", new { username = PasswordSignInServer.Username, password });

    /// <summary>
    /// A null token leaves Authorization unset, which gives the unauthenticated case.
    /// </summary>
    private Task<HttpResponseMessage> GetTimelinesAsync(string? token) =>
        _server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "api/timelines")
        {
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token)
            }
        });
}

/// <summary>
/// Uses its own server instance, since archiving the administrator and adding a user change that
/// server's users.
/// </summary>
public class DefaultRoleTests(PasswordSignInServer fixture) : IClassFixture<PasswordSignInServer>
{
    [Fact]
    public async Task Whatever_the_default_role_the_administrator_administers_and_a_user_reads_their_own_data()
    {
        using var admin = await SignInAsync(PasswordSignInServer.Username, PasswordSignInServer.Password);
        // Without a licence one active user is allowed: the administrator, archived but still administrator, leaves it to Bob.
        await RequestAsync(admin, "ArchiveUserRequest", new { userId = 1, keepUserAsAdministrator = true });
        // The activation link's last path segment is the secret that the set-password call takes.
        var bob = await RequestAsync(admin, "AddPasswordUserRequest",
            new { username = "bob@example.com", displayName = "Bob", roleIds = Array.Empty<int>(), teamIds = Array.Empty<int>() });
        var secret = bob.GetProperty("user").GetProperty("activationLink").GetString()!.Split('/').Last();
        (await fixture.Server.Client.PostAsJsonAsync("ui-api/account/setPassword/" + secret,
            new { password = "Other-Pass-456", confirmPassword = "Other-Pass-456" })).EnsureSuccessStatusCode();
        // The new user can sign in only after setting a password through the activation secret.
        using var user = await SignInAsync("bob@example.com", "Other-Pass-456");

        (await admin.PostAsync("ui-api/generalSettings/saveDefaultRole?roleId=3", null)).EnsureSuccessStatusCode();

        // With role 3 as the default, the administrator still reaches administration requests and
        // the user still reads their own day summary.
        await RequestAsync(admin, "GetServerRolesRequest", new { });
        await RequestAsync(user, "GetPersonalDayWorkSummaryDashboardRequest", new { date = "2026-03-10" });
        // Administration requests, diagnostics and work-time settings stay forbidden to the user.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("ui-api/requests/GetServerRolesRequest", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/diagnostics/getReportProgress")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await user.PostAsync("ui-api/generalSettings/saveCustomWorkTimeSettings?customWorkTimeSettingsJson=%5B%5D", null)).StatusCode);
    }

    /// <summary>
    /// Returns a signed-in client whose cookies hold the session; the caller disposes it.
    /// </summary>
    private async Task<HttpClient> SignInAsync(string username, string password)
    {
        var browser = new HttpClient { BaseAddress = fixture.Server.Client.BaseAddress };
        (await browser.PostAsJsonAsync("ui-api/account/login", new { username, password })).EnsureSuccessStatusCode();
        return browser;
    }

    /// <summary>
    /// Goes through TrackerServer.ReadAsync, so the reply must be readable JSON for the test to
    /// continue.
    /// </summary>
    private static async Task<JsonElement> RequestAsync(HttpClient browser, string requestName, object request) =>
        await TrackerServer.ReadAsync(await browser.PostAsJsonAsync("ui-api/requests/" + requestName, request));
}
