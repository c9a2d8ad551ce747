using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyraRel.Tests;

/// <summary>
/// A server on the CyveTor sign-in system with its administrator signed in as a desktop tracker: it publishes
/// timelines through the tracker API and sends the web pages' UI requests with the same token.
/// </summary>
public class ReportsServer : IAsyncLifetime
{
    private const string Username = "admin@example.com";
    private const string Password = "Secret-Pass-123";

    public ReportsServer() : this(new JsonObject())
    {
    }

    /// <param name="settings">Settings for the data folder's CyraRelSettings.json besides the sign-in system.</param>
    /// <param name="seed">Prepares the data folder before the start.</param>
    protected ReportsServer(JsonObject settings, Func<string, Task>? seed = null)
    {
        // This replaces any "web" entry the caller gave, so a subclass cannot change the sign-in
        // system.
        settings["web"] = new JsonObject { ["authentication"] = new JsonObject { ["type"] = "CyveTor" } };
        // On the first start, addadmin creates the administrator that InitializeAsync signs in as.
        Server = new ServerProcess($"addadmin -u {Username} -p {Password}", s =>
        {
            // Written in prepare, so the file is there before the process starts and reads it.
            File.WriteAllText(Path.Combine(s.DataDir, "CyraRelSettings.json"), settings.ToJsonString());
            // Blocks, because prepare is a synchronous callback run inside the constructor.
            seed?.Invoke(s.DataDir).GetAwaiter().GetResult();
        });
        // This is a separate client, so the token and headers set below stay off Server.Client.
        Client = new HttpClient { BaseAddress = Server.Client.BaseAddress };
        Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // "laptop" is the environment the reports give back as clientName.
        Client.DefaultRequestHeaders.Add("CyveTor-Env-EnvironmentId", "laptop");
    }

    public ServerProcess Server { get; }

    /// <summary>
    /// Sends the administrator's token with each call.
    /// </summary>
    public HttpClient Client { get; }

    public virtual async Task InitializeAsync()
    {
        await Server.WaitUntilListeningAsync();
        // The password grant with the administrator created by addadmin.
        var response = await Client.PostAsync("api/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "password", ["username"] = Username, ["password"] = Password }));
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public virtual Task DisposeAsync()
    {
        Client.Dispose();
        Server.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The status is not checked here, so a test can look at a failing answer.
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string requestName, object request) =>
        Client.PostAsJsonAsync("ui-api/requests/" + requestName, request);

    /// <summary>
    /// Sends the UI request, which must succeed, and gives its answer.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string requestName, object request)
    {
        var response = await PostAsync(requestName, request);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{requestName}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Publishes a timeline of the schema (such as CyveTor/ComputerUsage) from the tracker and posts the changes to it.
    /// </summary>
    public async Task<string> PublishAsync(string schema, params object[] changes)
    {
        // The timeline is named after its schema.
        var created = await Client.PostAsJsonAsync("api/timelines", new { name = schema, schema = new { name = schema } });
        var timeline = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement;
        var key = timeline.GetProperty("timelineKey").GetString()!;
        // The lastChangeId from the creation response is sent as the expected last change.
        var posted = await Client.PostAsJsonAsync($"api/timelines/{key}/changes",
            new { expectedLastChangeId = timeline.GetProperty("lastChangeId").GetString(), schema = new { name = schema }, changes });
        Assert.True(posted.IsSuccessStatusCode, await posted.Content.ReadAsStringAsync());
        return key;
    }

    public static object Group(int id, string name) => new { entityType = "group", entityId = id, type = "create", values = new { name } };

    /// <summary>
    /// An activity of the group from one local time to another ("2026-03-10T08:00").
    /// </summary>
    public static object Activity(int id, int groupId, string from, string to, bool isActive = true) =>
        new { entityType = "activity", entityId = id, type = "create", values = new { groupId, isActive, interval = $"{from}:00/{to}:00" } };
}
