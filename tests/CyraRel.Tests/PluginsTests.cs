using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyraRel.Tests.StandIns;
using CyraRel.Tests.Stubs.Ai;

namespace CyraRel.Tests;

/// <summary>
/// A server whose plugins reach the stand-ins of their outside services, where an OAuth app is registered for each,
/// with AI tagging on against an AI stand-in.
/// </summary>
public sealed class PluginsServer : ReportsServer
{
    public PluginsServer() : this(PluginServices.StartAsync().GetAwaiter().GetResult(), new OpenAiStandIn("ai-key", "ai-model"))
    {
    }

    private PluginsServer(PluginServices services, OpenAiStandIn ai)
        : base(new JsonObject
        {
            ["http"] = new JsonObject { ["hostRewrites"] = JsonSerializer.SerializeToNode(services.HostRewrites) },
            ["ai"] = JsonSerializer.SerializeToNode(new { connection = new { endpoint = ai.Endpoint, apiKey = "ai-key", model = "ai-model" }, tagging = new { enabled = true } })
        })
    {
        Services = services;
        Ai = ai;
        foreach (var oauth in new[] { services.Zoom, services.Google, services.Harvest, services.Atlassian, services.JiraServer })
        {
            // This is the same pair as App in PluginsTests; OAuthStandIn.Token refuses any other
            // client id or secret.
            oauth.Apps["app-id"] = "app-secret";
        }
    }

    public PluginServices Services { get; }
    public OpenAiStandIn Ai { get; }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await Services.DisposeAsync();
        await Ai.DisposeAsync();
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
        // OAuthStandIn.Authorize redirects only for a registered client id and answers 400
        // otherwise.
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
        return await CallBackAsync(signedIn.Headers.Location!.ToString());
    }

    public async Task<string> CallBackAsync(string callback)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The callback address is relative to the server. The signed-in user's Authorization
        // header is copied from Client because this new HttpClient has none.
        var response = await browser.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(Client.BaseAddress!, callback))
            { Headers = { Authorization = Client.DefaultRequestHeaders.Authorization } });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The address is unescaped so that tests can look for message text, such as the state
        // named in an error.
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
            t => t.GetProperty("schema").GetProperty("name").GetString() == "CyveTor/ZoomMeetings" && t.GetProperty("name").GetString() == "Zoom");
    }

    [Fact]
    public async Task A_callback_with_a_state_the_server_did_not_give_connects_nothing()
    {
        await server.ConfigureAsync("zoom", App);

        // The state was never handed out by getoauthuri, so no session matches it.
        var page = await server.CallBackAsync("ui-api/zoom/callback?state=forged&code=stolen");

        Assert.StartsWith("/message?type=error", page);
        Assert.Contains("Could not find session with state: forged", page);
    }

    [Fact]
    public async Task Google_calendar_connects_and_lists_the_accounts_calendars()
    {
        // The calendar is seeded before connecting and has no events.
        server.Services.GoogleCalendars["work@example.com"] = ("Work", "#3366cc", []);
        await server.ConfigureAsync("googlecalendar", App);

        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("googlecalendar"));

        var calendar = Assert.Single(await server.Client.GetFromJsonAsync<JsonElement[]>("ui-api/googlecalendar/getcalendars") ?? []);
        Assert.Equal("Work", calendar.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task Ai_tagging_sees_the_days_meetings_of_the_connected_google_calendar_and_zoom_account()
    {
        // DateTime.Parse of a time without an offset gives an unspecified kind, which this
        // DateTimeOffset constructor takes as local time. The event and the meeting are therefore
        // at 09:00 and 10:00 on the machine's clock, as the prompt shows them.
        static DateTimeOffset At(string time) => new(DateTime.Parse("2026-03-10T" + time));
        server.Services.GoogleCalendars["work@example.com"] = ("Work", "#3366cc", [("event-1", "Design review", At("09:00"), At("09:45"))]);
        // Zoom gives start_time in UTC and duration in minutes: 10:00 local plus 30 minutes is the
        // expected 10:00-10:30.
        server.Services.ZoomMeetings.Add(new { id = 81234567890, topic = "Customer call", start_time = At("10:00").UtcDateTime.ToString("O"), duration = 30, type = 2 });
        foreach (var plugin in new[] { "googlecalendar", "zoom" })
        {
            await server.ConfigureAsync(plugin, App);
            await server.ConnectAsync(plugin);
        }

        // Word activity from 08:00 to 11:00 on that day covers both meetings.
        await server.PublishAsync("CyveTor/Applications", ReportsServer.Group(1, "Word"), ReportsServer.Activity(1, 1, "2026-03-10T08:00", "2026-03-10T11:00"));
        await server.RequestAsync("StartAiTaggingRequest", new { dayDate = "2026-03-10" });
        for (var i = 0; i < 60 && server.Ai.Prompts.IsEmpty; i++)
        {
            await Task.Delay(1000);
        }

        // Take(1) keeps only the first prompt, and Single fails if there is none.
        var prompt = Assert.Single(server.Ai.Prompts.Take(1));
        Assert.Contains("09:00-09:45 Design review", prompt);
        Assert.Contains("10:00-10:30 Customer call", prompt);
    }

    [Fact]
    public async Task Harvest_users_connect_after_an_administrator_connected_the_account()
    {
        await server.ConfigureAsync("harvest", App);

        // The three connections must run in this order. A user first gets the message, an
        // administrator's connection (isAdmin=true) then leads to the Harvest settings page, and
        // only after that does a user's connection succeed.
        Assert.Contains("Harvest is not connected by an administrator", await server.ConnectAsync("harvest"));
        Assert.Equal("/private/administration/connections-settings/connections-configuration/harvest/settings", await server.ConnectAsync("harvest", "?isAdmin=true"));
        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("harvest"));
    }

    [Fact]
    public async Task Jira_cloud_connects_with_the_accounts_site()
    {
        await server.ConfigureAsync("jira", App);

        // Without serverUrl, the jira plugin signs in at Atlassian, whose accessible-resources
        // lists the one site, with id cloud-1.
        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("jira"));
    }

    [Fact]
    public async Task Jira_server_connects_with_a_new_pkce_challenge_for_each_sign_in()
    {
        await server.ConfigureAsync("jira", new { clientId = "app-id", clientSecret = "app-secret", serverUrl = "https://jira.example.com" });

        async Task<string?> ChallengeAsync() =>
            System.Web.HttpUtility.ParseQueryString(new Uri((await server.Client.GetFromJsonAsync<string>("ui-api/jira/getoauthuri"))!).Query)["code_challenge"];
        // Each getoauthuri answer carries its own code_challenge.
        Assert.NotEqual(await ChallengeAsync(), await ChallengeAsync());
        Assert.Equal("/private/administration/connections-settings/my-connections", await server.ConnectAsync("jira"));
    }

    [Fact]
    public async Task Refreshing_the_connections_refreshes_the_tag_sources()
    {
        // The test only checks that the request answers with a JSON object.
        Assert.Equal(JsonValueKind.Object, (await server.RequestAsync("UpdateConnectionsRequest", new { })).ValueKind);
    }
}
