using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// A server on the CyveTor sign-in system with its administrator signed in twice: as a desktop tracker on a device
/// (API token, V3 media type, client environment headers) and in a browser (cookie) for the web pages' calls.
/// </summary>
public sealed class TrackerServer : IAsyncLifetime
{
    /// <summary>
    /// Sent as the tracker's environment id header and used in the screenshot paths.
    /// </summary>
    public const string DeviceId = "device-1";
    public const string V3MediaType = "application/vnd.cyvetor.v3+json";

    /// <summary>
    /// Creates the administrator whose credentials both the tracker token and the browser login
    /// use.
    /// </summary>
    public TrackerServer() : this(new ServerProcess($"addadmin -u {PasswordSignInServer.Username} -p {PasswordSignInServer.Password}", WriteSettings))
    {
    }

    internal TrackerServer(ServerProcess server) => Server = server;

    public ServerProcess Server { get; }
    public HttpClient Tracker { get; private set; } = null!;
    public HttpClient Browser { get; private set; } = null!;

    /// <summary>
    /// The sign-in system the tracker's <c>api/token</c> works with, a tracker settings profile for the first team, and
    /// further settings.
    /// </summary>
    public static void WriteSettings(ServerProcess server) => WriteSettings(server.DataDir, "");

    /// <summary>
    /// moreSettings is spliced in after the last property, so it must start with a comma or be
    /// empty. The profile's "settings" value is JSON held inside a string.
    /// </summary>
    public static void WriteSettings(string dataDir, string moreSettings) =>
        File.WriteAllText(Path.Combine(dataDir, "CyraRelSettings.json"), $$"""
            { "web": { "authentication": { "type": "CyveTor" } },
              "clientSettings": { "profiles": [ { "name": "Team 1", "enabled": true, "settings": "{\"server\":{\"blurScreenshots\":true} }", "teamIds": [1] } ] }
              {{moreSettings}} }
            """);

    public async Task InitializeAsync()
    {
        // The token is requested only once the server is listening.
        await Server.WaitUntilListeningAsync();
        // Asks for JSON so that the token can be read from the body.
        var token = await Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "api/token")
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "password", ["username"] = PasswordSignInServer.Username, ["password"] = PasswordSignInServer.Password })
        });
        // A client of its own keeps the bearer, V3 Accept and environment headers off
        // Server.Client and off Browser.
        Tracker = new HttpClient { BaseAddress = Server.Client.BaseAddress };
        Tracker.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await ReadAsync(token)).GetProperty("token").GetString());
        Tracker.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(V3MediaType));
        Tracker.DefaultRequestHeaders.Add("CyveTor-Env-EnvironmentId", DeviceId);
        Tracker.DefaultRequestHeaders.Add("CyveTor-Env-DeviceSystemName", "Laptop");

        // The default handler keeps cookies, so the session cookie from the login goes with every
        // later Browser call.
        Browser = new HttpClient { BaseAddress = Server.Client.BaseAddress };
        (await Browser.PostAsJsonAsync("ui-api/account/login",
            new { username = PasswordSignInServer.Username, password = PasswordSignInServer.Password })).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync()
    {
        // The null checks cover an InitializeAsync that failed before the clients were set.
        Tracker?.Dispose();
        Browser?.Dispose();
        Server.Dispose();
        return Task.CompletedTask;
    }

    public static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // A failed status shows its code and body in the assertion message.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// A request body as the tracker sends it.
    /// </summary>
    public static JsonContent V3(object value) => JsonContent.Create(value, new MediaTypeHeaderValue(V3MediaType));

    /// <summary>
    /// Publishes a timeline of the schema from the tracker's device; gives the published timeline.
    /// </summary>
    public async Task<JsonElement> PublishAsync(string timelineKey, string schemaName, string? baseSchemaName = null) =>
        await ReadAsync(await Tracker.PostAsync("api/timelines", V3(new { timelineKey, name = timelineKey, schema = Schema(schemaName, baseSchemaName) })));

    /// <summary>
    /// Posts changes to a timeline after its last change; gives the timeline.
    /// </summary>
    public async Task<JsonElement> PostChangesAsync(JsonElement timeline, params object[] changes) =>
        await ReadAsync(await Tracker.PostAsync($"api/timelines/{timeline.GetProperty("timelineKey").GetString()}/changes", V3(new
        {
            expectedLastChangeId = timeline.GetProperty("lastChangeId").GetString(),
            schema = Schema(timeline.GetProperty("schema").GetProperty("name").GetString()!),
            changes
        })));

    /// <summary>
    /// A schema as trackers name it; the base schema lets the server take a schema it does not know.
    /// </summary>
    public static object Schema(string name, string? baseName = null) => new { name, version = "1.0.0.0", baseName };

    public static object Create(string entityType, int entityId, object values) => new { entityType, entityId, type = "create", values };

    /// <summary>
    /// A UI request of the web pages, as the browser sends it.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string requestName, object request) =>
        await ReadAsync(await Browser.PostAsJsonAsync("ui-api/requests/" + requestName, request));

    /// <summary>
    /// The user's tag timeline on the server, as the tracker reads it; the day view makes it where it is missing.
    /// </summary>
    public async Task<JsonElement> ServerTagTimelineAsync()
    {
        // The day view is requested first because it creates the tag timeline where it is missing.
        await RequestAsync("GetDayViewTimelinesRequest", new { includeHidden = false });
        return (await ReadAsync(await Tracker.GetAsync("api/timelines"))).GetProperty("timelines").EnumerateArray()
            .Single(t => t.GetProperty("isServerTagTimeline").GetBoolean());
    }

    /// <summary>
    /// The address of a resource's link of the relation.
    /// </summary>
    public static string Link(JsonElement resource, string rel) =>
        resource.GetProperty("links").EnumerateArray().Single(l => l.GetProperty("rel").GetString() == rel).GetProperty("href").GetString()!;

    /// <summary>
    /// Reads the changes that come after the given timeline's last change; this is empty if nothing
    /// has been posted since that read.
    /// </summary>
    public async Task<JsonElement[]> ChangesAfterAsync(JsonElement timeline) =>
        (await ReadAsync(await Tracker.GetAsync(
            $"api/timelines/{timeline.GetProperty("timelineKey").GetString()}/changes?afterChangeId={timeline.GetProperty("lastChangeId").GetString()}")))
        .GetProperty("changes").EnumerateArray().ToArray();
}
