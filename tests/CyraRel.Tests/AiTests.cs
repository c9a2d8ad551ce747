/*
 * Checks the server's AI connection test and AI day tagging against an in-process
 * OpenAI-compatible endpoint, through the shared TrackerServer fixture. The tagging test saves the
 * connection and tagging settings, defines tags, and publishes computer-usage and application
 * activity for one day. It then starts tagging and polls the server's change feed from a recorded
 * timeline position until the AI's draft tags appear. Last, it confirms the drafts and checks what
 * the confirmation wrote.
 */
using System.Text.Json;
using CyraRel.Tests.Stubs.Ai;

namespace CyraRel.Tests;

/// <summary>
/// The AI connection and AI tagging, against an OpenAI-compatible stand-in.
/// </summary>
public class AiTests(TrackerServer fixture) : IClassFixture<TrackerServer>
{
    /// <summary>
    /// The endpoint is created with this key, so the connection test expects a different key to be
    /// reported as unauthorized.
    /// </summary>
    private const string ApiKey = "sk-test";
    private const string Model = "test-model";

    [Fact]
    public async Task The_connection_test_answers_ok_unauthorized_or_unreachable()
    {
        await using var ai = new OpenAiStandIn(ApiKey, Model);

        // A null error means the connection test passed, because TestConnectionAsync gives null
        // when the answer has no error property.
        Assert.Null(await TestConnectionAsync(ai.Endpoint, ApiKey));
        Assert.Equal("unauthorized", await TestConnectionAsync(ai.Endpoint, "wrong-key"));
        // Nothing listens on a free loopback port, so the connection cannot be made and the test
        // expects unreachable rather than unauthorized.
        Assert.Equal("unreachable", await TestConnectionAsync($"http://127.0.0.1:{ServerProcess.FreePort()}/v1", ApiKey));
    }

    [Fact]
    public async Task A_day_is_tagged_with_drafts_which_are_confirmed()
    {
        await using var ai = new OpenAiStandIn(ApiKey, Model);
        await fixture.RequestAsync("SaveAiConnectionSettingsRequest", new { endpoint = ai.Endpoint, model = Model, apiKey = ApiKey });
        // The tagging is set to Manual review, and the assertions below expect the tagged
        // activities to stay in Draft status until they are confirmed.
        await fixture.RequestAsync("SaveAiTaggingSettingsRequest", new { enabled = true, reviewMode = "Manual", autoAcceptAfterDays = 1 });
        (await fixture.Browser.PostAsync("ui-api/tags/editTags", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["inputType"] = "Manual", ["manualTags"] = "Acme, Website\nGlobex, Support", ["allowAppendTags"] = "false" }))).EnsureSuccessStatusCode();
        // Two hours of active computer use give the day time to tag, and the application source
        // below splits those same two hours into one hour per application.
        await fixture.PostChangesAsync(await fixture.PublishAsync("usage-ai", "CyveTor/ComputerUsage"), TrackerServer.Create("group", 1, new { name = "Computer" }),
            TrackerServer.Create("activity", 1, new { groupId = 1, isActive = true, interval = "2026-03-10T08:00:00/2026-03-10T10:00:00" }));
        await fixture.PostChangesAsync(await fixture.PublishAsync("apps-ai", "CyveTor/Applications"),
            TrackerServer.Create("group", 1, new { name = "Word" }), TrackerServer.Create("group", 2, new { name = "Outlook" }),
            TrackerServer.Create("activity", 1, new { groupId = 1, name = "Acme website specification.docx", interval = "2026-03-10T08:00:00/2026-03-10T09:00:00" }),
            TrackerServer.Create("activity", 2, new { groupId = 2, name = "Support request from Globex", interval = "2026-03-10T09:00:00/2026-03-10T10:00:00" }));
        // Records the tag timeline position before tagging starts, so later reads return only the
        // changes made after this point.
        var tagTimeline = await fixture.ServerTagTimelineAsync();

        await fixture.RequestAsync("StartAiTaggingRequest", new { dayDate = "2026-03-10" });
        var changes = await fixture.ChangesAfterAsync(tagTimeline);
        // Tagging runs in the background, so this polls every half second for up to 60 tries,
        // about 30 seconds, until two activity changes arrive. If they never come, the asserts
        // below fail instead of waiting forever.
        for (var i = 0; i < 60 && changes.Count(IsActivity) < 2; i++)
        {
            await Task.Delay(500);
            changes = await fixture.ChangesAfterAsync(tagTimeline);
        }

        // Exactly one prompt reached the endpoint, and it carried the document name of the first
        // application activity.
        Assert.Contains("Acme website specification.docx", Assert.Single(ai.Prompts));
        // The four group changes are the tag names from the manual tag text, in order: the
        // comma-separated parts of the first line, then of the second.
        Assert.Equal(["Acme", "Website", "Globex", "Support"], changes.Where(c => c.GetProperty("entityType").GetString() == "group")
            .Select(c => c.GetProperty("values").GetProperty("name").GetString()));
        Assert.All(changes.Where(IsActivity), c => Assert.Equal("Draft", c.GetProperty("values").GetProperty("status").GetString()));

        // Confirming twice checks the count: the first call confirms both drafts, and the second
        // finds none left.
        Assert.Equal(2, (await fixture.RequestAsync("ConfirmAllAiTagDraftsRequest", new { dayDate = "2026-03-10" })).GetProperty("count").GetInt32());
        Assert.Equal(0, (await fixture.RequestAsync("ConfirmAllAiTagDraftsRequest", new { dayDate = "2026-03-10" })).GetProperty("count").GetInt32());
        var dashboard = await fixture.RequestAsync("GetPersonalDayWorkSummaryDashboardRequest", new { date = "2026-03-10" });
        Assert.Equal(0, dashboard.GetProperty("untaggedTimeData").GetProperty("untaggedTime").GetInt32());
        // Skipping the draft changes already read leaves what the confirmation added: one change
        // per activity, setting its status to null.
        var confirmed = (await fixture.ChangesAfterAsync(tagTimeline)).Skip(changes.Length).ToArray();
        Assert.Equal(2, confirmed.Length);
        Assert.All(confirmed, c => Assert.Equal("""{"status":null}""", c.GetProperty("values").GetRawText()));
    }

    private static bool IsActivity(JsonElement change) => change.GetProperty("entityType").GetString() == "activity";

    /// <summary>
    /// Gives the error code from the server's connection test, or null when the answer has no error
    /// property.
    /// </summary>
    private async Task<string?> TestConnectionAsync(string endpoint, string apiKey) =>
        (await fixture.RequestAsync("TestAiConnectionRequest", new { endpoint, model = Model, apiKey })).TryGetProperty("error", out var error)
            ? error.GetString()
            : null;
}
