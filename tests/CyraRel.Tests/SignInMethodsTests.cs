/*
 * Exercises the sign-in method settings through UI requests on a shared MultiMethodServer. It also
 * checks the switch from the classic sign-in system to multi-method across two server runs on one
 * data folder. SignInAsync gets an access token through the fixture's authorize and code-redeem
 * flow, and PostAsync sends each request with that token on the message. The switch test works
 * through a cookie-keeping HttpClient on the classic server, arms the switch, stops that process
 * with exit code 0 and starts a new one on the same folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// IClassFixture gives both tests one server, so settings one test changes are still there for the
/// other.
/// </summary>
public class SignInMethodsTests(MultiMethodServer fixture) : IClassFixture<MultiMethodServer>
{
    private const string TenantId = "7d4a4bb5-4f4a-4a8e-9c55-3f0f2a6e1d10";

    [Fact]
    public async Task The_administrator_configures_enables_and_removes_entra_sign_in()
    {
        // Each test signs in again to get its own access token.
        var token = await SignInAsync();
        await PostAsync(token, "SaveEntraConfigurationRequest", new { tenantId = TenantId, clientId = "web-app", clientSecret = "web-secret", nativeClientId = "desktop-app" });
        var configuration = await ReadAsync(await PostAsync(token, "GetEntraConfigurationRequest", new { }));
        // The configuration reads back with the saved tenant id and client secret.
        Assert.Equal((TenantId, "web-secret"), (configuration.GetProperty("tenantId").GetString(), configuration.GetProperty("clientSecret").GetString()));

        await PostAsync(token, "SaveSignInMethodEnabledRequest", new { methodType = "entra", enabled = true });
        await PostAsync(token, "SetDefaultSignInMethodRequest", new { methodType = "entra" });
        await PostAsync(token, "SaveSignInMethodAutoCreateUsersRequest", new { methodType = "entra", autoCreateUsers = false });
        var entra = (await ReadAsync(await PostAsync(token, "GetSignInMethodsRequest", new { }))).GetProperty("methods").EnumerateArray()
            .Single(m => m.GetProperty("type").GetString() == "entra");
        // enabled, isDefault and autoCreateUsers reflect the three requests above.
        Assert.Equal((true, true, false), (entra.GetProperty("enabled").GetBoolean(), entra.GetProperty("isDefault").GetBoolean(), entra.GetProperty("autoCreateUsers").GetBoolean()));

        // Deleting is refused with 400 while the method is still enabled and the default. The next
        // two requests clear both, and then the delete succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(token, "DeleteEntraConfigurationRequest", new { })).StatusCode);
        await PostAsync(token, "RemoveDefaultSignInMethodRequest", new { });
        await PostAsync(token, "SaveSignInMethodEnabledRequest", new { methodType = "entra", enabled = false });
        await PostAsync(token, "DeleteEntraConfigurationRequest", new { });
        // After the delete, the configuration reads back with an empty tenant id.
        Assert.Equal("", (await ReadAsync(await PostAsync(token, "GetEntraConfigurationRequest", new { }))).GetProperty("tenantId").GetString());
    }

    [Fact]
    public async Task The_method_the_administrator_signed_in_with_stays_enabled()
    {
        // Turning off the password method with this token is refused with 400.
        var response = await PostAsync(await SignInAsync(), "SaveSignInMethodEnabledRequest", new { methodType = "password", enabled = false });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    private async Task<string> SignInAsync() =>
        (await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()))).AccessToken;

    /// <summary>
    /// The body is read before the check, so a failure message shows it.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// The token goes on each message rather than on the shared client's default headers, so the
    /// fixture's client is left unchanged.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string accessToken, string requestName, object request) =>
        fixture.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + requestName)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
            Content = JsonContent.Create(request)
        });
}

public class SignInSystemSwitchTests : IDisposable
{
    /// <summary>
    /// One folder serves both server runs, since ServerProcess keeps folders it was given. Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrarel-switch-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task A_switch_armed_on_the_classic_system_moves_the_server_to_multi_method_at_the_next_start()
    {
        // The first run uses the classic system, so the administrator signs in with username and
        // password at ui-api/account/login.
        File.WriteAllText(Path.Combine(_dataDir, "CyraRelSettings.json"), """{ "web": { "authentication": { "type": "CyveTor" } } }""");
        using (var classic = new ServerProcess($"addadmin -u {MultiMethodServer.Username} -p {MultiMethodServer.Password}", dataDir: _dataDir))
        {
            await classic.WaitUntilListeningAsync();
            // A new HttpClient keeps cookies by default, so the login's session carries over to
            // the later requests.
            using var browser = new HttpClient { BaseAddress = classic.Client.BaseAddress };
            (await browser.PostAsJsonAsync("ui-api/account/login", new { username = MultiMethodServer.Username, password = MultiMethodServer.Password })).EnsureSuccessStatusCode();
            (await browser.PostAsJsonAsync("ui-api/requests/SwitchSignInSystemRequest", new { })).EnsureSuccessStatusCode();
            // Switching marks the switch as pending and cancelling clears it. Switching again
            // leaves it armed for the next start.
            Assert.True(await IsSwitchPendingAsync(browser));
            (await browser.PostAsJsonAsync("ui-api/requests/CancelSignInSystemSwitchRequest", new { })).EnsureSuccessStatusCode();
            Assert.False(await IsSwitchPendingAsync(browser));
            (await browser.PostAsJsonAsync("ui-api/requests/SwitchSignInSystemRequest", new { })).EnsureSuccessStatusCode();
            // A SIGINT stop that exits with 0 ends the classic run before the next process opens
            // the folder.
            Assert.Equal(0, await classic.StopAsync());
        }

        using var process = new ServerProcess(dataDir: _dataDir);
        // The new process gets no arguments, so accepting the multi-method flow depends on the
        // switch armed in the first run.
        var moved = new MultiMethodServer(process);
        await moved.InitializeAsync();
        var tokens = await MultiMethodServer.ReadTokensAsync(await moved.RedeemCodeAsync(await moved.AuthorizeAsync()));
        // A 200 from the roles request shows that the server accepts the token from the new flow.
        Assert.Equal(HttpStatusCode.OK, (await moved.GetServerRolesAsync(tokens.AccessToken)).StatusCode);
    }

    private static async Task<bool> IsSwitchPendingAsync(HttpClient browser)
    {
        // Only switchPending is read, and the status code is not checked here.
        var pending = await browser.PostAsJsonAsync("ui-api/requests/GetPendingSignInSystemSwitchRequest", new { });
        return (await pending.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("switchPending").GetBoolean();
    }
}
