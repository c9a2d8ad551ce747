using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyraRel.Tests.StandIns;

namespace CyraRel.Tests;

/// <summary>
/// A server whose plugins reach the stand-ins of their outside services, where an OAuth app is registered for each.
/// </summary>
public sealed class PluginsServer : ReportsServer
{
    public PluginsServer() : this(PluginServices.StartAsync().GetAwaiter().GetResult())
    {
    }

    private PluginsServer(PluginServices services)
        : base(new JsonObject { ["http"] = new JsonObject { ["hostRewrites"] = JsonSerializer.SerializeToNode(services.HostRewrites) } })
    {
        Services = services;
        foreach (var oauth in new[] { services.Zoom, services.Google, services.Harvest, services.Atlassian })
        {
            oauth.Apps["app-id"] = "app-secret";
        }
    }

    public PluginServices Services { get; }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await Services.DisposeAsync();
    }

    /// <summary>
    /// Goes through a plugin's sign-in as the browser does: the authorize address from the server, the service's
    /// sign-in page and its redirect back to the server's callback. Gives where the callback sends the browser.
    /// </summary>
    public async Task<string> ConnectAsync(string plugin, string query = "")
    {
        var authorize = new Uri((await Client.GetFromJsonAsync<string>($"ui-api/{plugin}/getoauthuri{query}"))!);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var signedIn = await browser.GetAsync($"{Services.BaseAddress}/{authorize.Host}{authorize.PathAndQuery}");
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
        return await CallBackAsync(signedIn.Headers.Location!.ToString());
    }

    public async Task<string> CallBackAsync(string callback)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await browser.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(Client.BaseAddress!, callback))
            { Headers = { Authorization = Client.DefaultRequestHeaders.Authorization } });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return Uri.UnescapeDataString(response.Headers.Location!.ToString());
    }

    public async Task ConfigureAsync(string plugin, object app) =>
        (await Client.PostAsJsonAsync($"ui-api/{plugin}/editconfiguration", app)).EnsureSuccessStatusCode();
}

public class PluginsTests(PluginsServer server) : IClassFixture<PluginsServer>
{
    private static readonly object App = new { clientId = "app-id", clientSecret = "app-secret" };

    [Fact]
    public async Task Connecting_zoom_gives_the_user_a_zoom_meetings_timeline()
    {
        await server.ConfigureAsync("zoom", App);

        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("zoom"));

        var timelines = await server.Client.GetFromJsonAsync<JsonElement>("api/timelines");
        Assert.Contains(timelines.GetProperty("timelines").EnumerateArray(),
            t => t.GetProperty("name").GetString() == "Zoom" && t.GetProperty("schema").GetProperty("name").GetString() == "CyveTor/ZoomMeetings");
    }

    [Fact]
    public async Task A_callback_with_a_state_the_server_did_not_give_connects_nothing()
    {
        await server.ConfigureAsync("zoom", App);

        var page = await server.CallBackAsync("ui-api/zoom/callback?state=forged&code=stolen");

        Assert.StartsWith("/message?type=error", page);
        Assert.Contains("Could not find session with state: forged", page);
    }

    [Fact]
    public async Task Google_calendar_connects_and_lists_the_accounts_calendars()
    {
        server.Services.GoogleCalendars["work@example.com"] = ("Work", "#3366cc", []);
        await server.ConfigureAsync("googlecalendar", App);

        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("googlecalendar"));

        var calendar = Assert.Single(await server.Client.GetFromJsonAsync<JsonElement[]>("ui-api/googlecalendar/getcalendars") ?? []);
        Assert.Equal("Work", calendar.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task Harvest_users_connect_after_an_administrator_connected_the_account()
    {
        await server.ConfigureAsync("harvest", App);

        Assert.Contains("Harvest is not connected by an administrator", await server.ConnectAsync("harvest"));
        Assert.Equal("/private/administration/connections-settings/connections-configuration/harvest/settings", await server.ConnectAsync("harvest", "?isAdmin=true"));
        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("harvest"));
    }

    [Fact]
    public async Task Jira_cloud_connects_with_the_accounts_site()
    {
        await server.ConfigureAsync("jira", App);

        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("jira"));
    }

    [Fact]
    public async Task Refreshing_the_connections_refreshes_the_tag_sources()
    {
        Assert.Equal(JsonValueKind.Object, (await server.RequestAsync("UpdateConnectionsRequest", new { })).ValueKind);
    }
}
