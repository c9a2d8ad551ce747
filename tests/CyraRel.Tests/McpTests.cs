/*
 * Integration tests for the server's JSON-RPC tool endpoint at /mcp, all run against one server
 * that the fixture sets up once for the test class. The fixture signs in through the
 * authorization-code flow and uses that access token only to create an API token. It then uses the
 * API token to publish a timeline with two application groups and their activities, set a manual
 * tag list, turn screenshots on and upload one screenshot. McpAsync posts a JSON-RPC envelope and
 * takes the result from the single event-stream data line, and CallAsync wraps it for tools/call.
 * Tags and auto tags saved by one test stay on the shared server for the other tests.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// A multi-method server whose administrator, with a personal API token (scope <c>mcp:tools</c>), published from a
/// laptop a Tuesday (10 March 2026) of Word 08:00-09:30 and Mail until 10:00 with a screenshot at 08:30, and set the
/// tag list.
/// </summary>
public sealed class McpServer : IAsyncLifetime
{
    /// <summary>
    /// Shared day prefix for every interval below, so 08:00:00 to 09:30:00 on this day is a 1.5
    /// hour activity.
    /// </summary>
    private const string Day = "2026-03-10";
    /// <summary>
    /// Sent as the environment-id header on every Client request and used as the screenshot upload
    /// path segment, which is how get_screenshot_image later finds sequence 7 by this id.
    /// </summary>
    public const string DeviceId = "laptop-1";

    /// <summary>
    /// Owns the server process; DisposeAsync stops it through Server.DisposeAsync.
    /// </summary>
    public MultiMethodServer Server { get; } = new();
    /// <summary>
    /// Null until InitializeAsync assigns it, so no helper here may run before the fixture is
    /// initialized.
    /// </summary>
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        // Full sign-in, authorize and code redemption with PKCE; only the access token of the
        // returned pair is used.
        var tokens = await MultiMethodServer.ReadTokensAsync(await Server.RedeemCodeAsync(await Server.AuthorizeAsync()));
        Client = new HttpClient { BaseAddress = Server.Server.Client.BaseAddress };
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        // The OAuth access token is used just this once, to create an API token for user 1; every
        // later request, tool calls included, authenticates with the API token because the default
        // header is replaced next.
        var apiToken = (await RequestAsync("CreateApiTokenRequest", new { userId = 1, tokenName = "mcp" })).GetProperty("value").GetString();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(TrackerServer.V3MediaType));
        Client.DefaultRequestHeaders.Add("CyveTor-Env-EnvironmentId", DeviceId);

        // Creating the timeline returns its lastChangeId, which the change batch below must send
        // back as expectedLastChangeId.
        var apps = await TrackerServer.ReadAsync(await Client.PostAsync("api/timelines",
            TrackerServer.V3(new { timelineKey = "apps-1", name = "apps", schema = TrackerServer.Schema("CyveTor/Applications") })));
        // Groups are created before the activities that point at them by groupId; Word spans
        // 08:00-09:30 (01:30:00) and Mail 09:30-10:00 (00:30:00), the durations the group summary
        // test expects.
        await TrackerServer.ReadAsync(await Client.PostAsync("api/timelines/apps-1/changes", TrackerServer.V3(new
        {
            expectedLastChangeId = apps.GetProperty("lastChangeId").GetString(),
            schema = TrackerServer.Schema("CyveTor/Applications"),
            changes = new[]
            {
                TrackerServer.Create("group", 1, new { name = "Word" }), TrackerServer.Create("group", 2, new { name = "Mail" }),
                TrackerServer.Create("activity", 1, new { groupId = 1, name = "Report.docx", interval = $"{Day}T08:00:00/{Day}T09:30:00" }),
                TrackerServer.Create("activity", 2, new { groupId = 2, name = "Inbox", interval = $"{Day}T09:30:00/{Day}T10:00:00" })
            }
        })));
        (await Client.PostAsync("ui-api/tags/editTags", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["inputType"] = "Manual", ["manualTags"] = "Project X, Design\nProject Y", ["allowAppendTags"] = "false" }))).EnsureSuccessStatusCode();
        (await Client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true", null)).EnsureSuccessStatusCode();
        (await Client.PostAsync($"api/screenshots/{DeviceId}?time={Day}T08:30:00Z&width=800&height=600&sequence=7",
            new ByteArrayContent("PNG-bytes"u8.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Client may still be null if InitializeAsync failed before assigning it, hence the
    /// null-conditional call.
    /// </summary>
    public Task DisposeAsync()
    {
        Client?.Dispose();
        return Server.DisposeAsync();
    }

    /// <summary>
    /// Uses whatever Authorization the client holds at call time: the OAuth access token during
    /// InitializeAsync, the API token afterwards.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string requestName, object request) =>
        await TrackerServer.ReadAsync(await Client.PostAsJsonAsync("ui-api/requests/" + requestName, request));

    /// <summary>
    /// Sends a JSON-RPC request to <c>/mcp</c> and gives its result.
    /// </summary>
    public async Task<JsonElement> McpAsync(string method, object parameters)
    {
        // Both JSON and event-stream are accepted, and the reply is then read as an event stream.
        var request = new HttpRequestMessage(HttpMethod.Post, "mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method, @params = parameters }),
            Headers = { Accept = { new("application/json"), new("text/event-stream") } }
        };
        // The status code is not checked; a failed call shows up as a missing data line or a
        // missing result property.
        var body = await (await Client.SendAsync(request)).Content.ReadAsStringAsync();
        // Single throws unless exactly one line starts with "data: "; that prefix is sliced off to
        // leave the JSON-RPC response.
        var data = body.Split('\n').Single(line => line.StartsWith("data: ", StringComparison.Ordinal))["data: ".Length..];
        // Only result is read, so a JSON-RPC error reply makes GetProperty throw.
        return JsonDocument.Parse(data).RootElement.GetProperty("result");
    }

    /// <summary>
    /// Calls the tool with the request and gives its structured answer.
    /// </summary>
    public async Task<JsonElement> CallAsync(string tool, object request) =>
        (await McpAsync("tools/call", new { name = tool, arguments = new { request } })).GetProperty("structuredContent");
}

/// <summary>
/// Every test receives the same fixture instance, so the timeline, tags and screenshot are
/// published only once.
/// </summary>
public class McpTests(McpServer server) : IClassFixture<McpServer>
{
    [Fact]
    public async Task The_tools_are_listed_with_their_arguments_and_read_the_published_activities()
    {
        // Each tool is keyed by name and mapped to the schema of its request argument; GetProperty
        // throws for any tool whose arguments lack request.
        var tools = (await server.McpAsync("tools/list", new { })).GetProperty("tools").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("inputSchema").GetProperty("properties").GetProperty("request"));
        // The exact count fails as soon as a tool is added or removed.
        Assert.Equal(18, tools.Count);
        Assert.True(tools["get_combined_activities"].GetProperty("properties").TryGetProperty("fromTime", out _));

        // The rows come back as name and duration: Word 08:00 to 09:30 gives 01:30:00 and Mail
        // 09:30 to 10:00 gives 00:30:00.
        var summary = await server.CallAsync("get_group_summary", new { fields = new[] { "name", "duration" }, fromDate = "2026-03-10", toDate = "2026-03-10", summaryType = "Application" });
        Assert.Equal("""[["Word","01:30:00"],["Mail","00:30:00"]]""", summary.GetProperty("groupSummaries").GetProperty("rows").GetRawText());
        // Month 13 is not a valid date; the tool reports this in notes inside a normal result,
        // otherwise CallAsync would throw before reaching structuredContent.
        var badTime = await server.CallAsync("get_combined_activities", new { fields = new[] { new { name = "activity/name" } }, fromTime = "2026-13-10", toTime = "2026-03-11T00:00:00" });
        Assert.StartsWith("Invalid time '2026-13-10'", badTime.GetProperty("notes").GetString());
    }

    [Fact]
    public async Task Tag_activities_are_saved_confirmed_or_as_drafts_to_confirm()
    {
        // The first hour is saved confirmed and the second hour as a draft, both through
        // SaveTagsAsync in Overwrite mode.
        await SaveTagsAsync("08:00:00", "09:00:00", ["Project X", "Design"], saveAsDraft: false);
        await SaveTagsAsync("09:00:00", "10:00:00", ["Project Y"], saveAsDraft: true);
        // Other is not among the fixture's manual tags, and the refusal comes back as a note.
        var notApproved = await server.CallAsync("save_tag_activities", new
        {
            activities = new[] { new { startTime = "2026-03-10T10:00:00", endTime = "2026-03-10T11:00:00", tags = new[] { "Other" } } }, tagMode = "Overwrite"
        });
        Assert.Contains("is not approved", notApproved.GetProperty("notes").GetString());

        var tags = await server.CallAsync("get_combined_activities", new
        {
            fields = new[] { new { name = "group/name", summaryType = "Tag" } }, fromTime = "2026-03-10T00:00:00", toTime = "2026-03-11T00:00:00", includeDrafts = true
        });
        // With includeDrafts both spans appear: the confirmed one with null in the middle column
        // and the draft one marked Draft.
        Assert.Equal("""[[1,null,1],[2,"Draft",2]]""", tags.GetProperty("activities").GetProperty("rows").GetRawText());
        // Only the span saved with saveAsDraft is pending, so confirming the day's drafts counts
        // one.
        Assert.Equal(1, (await server.RequestAsync("ConfirmAllAiTagDraftsRequest", new { dayDate = "2026-03-10" })).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task An_auto_tag_is_saved_listed_exported_deleted_and_imported_back()
    {
        // The comma in the name is part of a single auto tag name, which has one contains rule.
        var saved = (await server.CallAsync("save_auto_tag", new { autoTag = new { name = "Project X, Design", rules = new[] { new { contains = "Figma" } } } }))
            .GetProperty("autoTag");
        // The second auto tag points at the first by name; this is the link the delete note
        // reports.
        await server.CallAsync("save_auto_tag", new { autoTag = new { name = "Project Y", applyToTheseAutoTags = new[] { "Project X, Design" } } });
        var id = saved.GetProperty("id").GetString();
        // The filter must find the first auto tag by a substring of its name.
        Assert.Equal(id, (await server.CallAsync("get_auto_tags", new { filter = "contains(name, 'Design')" })).GetProperty("autoTags")[0].GetProperty("id").GetString());
        // The export is taken before the delete so the import can restore the auto tag and its
        // rule.
        var exported = (await server.CallAsync("export_auto_tag_settings", new { })).GetProperty("autoTagSettings").GetString();

        var deleted = await server.CallAsync("delete_auto_tag", new { autoTagId = id });
        // Deleting the first auto tag also drops the second one's reference to it, and the note
        // says so.
        Assert.Contains("'Project Y' no longer applies to 'Project X, Design'", deleted.GetProperty("notes").GetString());
        // Only the second auto tag remains after the delete.
        Assert.Equal(1, (await server.CallAsync("get_auto_tags", new { })).GetProperty("autoTags").GetArrayLength());

        // Importing the earlier export brings the deleted auto tag back.
        await server.CallAsync("import_auto_tag_settings", new { autoTagSettings = exported });
        var autoTags = (await server.CallAsync("get_auto_tags", new { })).GetProperty("autoTags");
        // Both names return in this order, and the first again holds its Figma rule.
        Assert.Equal(["Project X, Design", "Project Y"], autoTags.EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        Assert.Equal("Figma", autoTags[0].GetProperty("rules")[0].GetProperty("contains").GetString());
    }

    [Fact]
    public async Task A_screenshot_is_listed_with_its_activities_and_read_as_an_image()
    {
        // The filter keeps blocks that have a screenshot wider than 700; the uploaded screenshot
        // is 800 wide.
        var blocks = await server.CallAsync("get_combined_activities", new
        {
            fields = new[] { new { name = "activity/name" }, new { name = "screenshot/sequence" }, new { name = "screenshot/mimeType" } },
            fromTime = "2026-03-10T00:00:00", toTime = "2026-03-11T00:00:00", timelineKeys = new[] { "apps-1" }, filter = "screenshots/any(s: s/width gt 700)"
        });
        // Only the Word block matches, because the 08:30 screenshot falls within 08:00-09:30 and
        // not within the Mail block.
        Assert.Equal("""[["2026-03-10T08:00:00","2026-03-10T09:30:00",[1],[1]]]""", blocks.GetProperty("combinedActivities").GetProperty("rows").GetRawText());
        // The screenshot row carries the requested fields: sequence 7 and the image/png type it
        // was uploaded with.
        Assert.Equal("""[[1,7,"image/png"]]""", blocks.GetProperty("screenshots").GetProperty("rows").GetRawText());

        // McpAsync is used directly because the image is returned in content, not in
        // structuredContent.
        var image = (await server.McpAsync("tools/call", new { name = "get_screenshot_image", arguments = new { request = new { environmentId = McpServer.DeviceId, sequence = 7 } } }))
            .GetProperty("content")[0];
        Assert.Equal("image/png", image.GetProperty("mimeType").GetString());
        // The base64 data must decode to exactly the bytes the fixture uploaded.
        Assert.Equal("PNG-bytes"u8.ToArray(), image.GetProperty("data").GetBytesFromBase64());
    }

    /// <summary>
    /// Saves one span on the fixture's day in Overwrite mode and asserts that the note reports one
    /// saved activity.
    /// </summary>
    private async Task SaveTagsAsync(string from, string to, string[] tags, bool saveAsDraft)
    {
        var saved = await server.CallAsync("save_tag_activities", new
        {
            activities = new[] { new { startTime = $"2026-03-10T{from}", endTime = $"2026-03-10T{to}", tags } }, tagMode = "Overwrite", saveAsDraft
        });
        Assert.StartsWith("Saved 1 tag activities", saved.GetProperty("notes").GetString());
    }
}
