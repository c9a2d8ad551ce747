/*
 * Drives one TrackerServer fixture per test class through two clients: Tracker makes the desktop
 * tracker's api calls and Browser makes the web pages' ui-api calls. Because the server is shared
 * across the tests, tests that depend on the tag list set it first. Background work such as the
 * tag editor's renames, watched-file reloads and range transfers is awaited by polling up to 20
 * times every 500 ms, about 10 seconds. Timelines are compared by reading the changes after a
 * timeline's lastChangeId taken before the action.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace CyraRel.Tests;

/// <summary>
/// The allowed tag list (typed in, from a watched file, or posted by a tracker), categories, auto tag transfer and the
/// tag editor.
/// </summary>
public class TagsTests(TrackerServer fixture) : IClassFixture<TrackerServer>
{
    private HttpClient Tracker => fixture.Tracker;

    [Fact]
    public async Task The_tag_list_typed_in_reaches_the_trackers()
    {
        // Each line of the typed text is one tag combination.
        await SetTypedTagListAsync("Project A, Design\nProject B, Coding");

        var list = await Tracker.GetAsync("api/tagCombinationList");
        Assert.Equal(["Project A, Design", "Project B, Coding"], Combinations(await TrackerServer.ReadAsync(list)));
        // Sending back the ETag from the first answer must give 304 Not Modified, since the list
        // has not changed.
        var unchanged = new HttpRequestMessage(HttpMethod.Get, "api/tagCombinationList") { Headers = { IfNoneMatch = { list.Headers.ETag! } } };
        Assert.Equal(HttpStatusCode.NotModified, (await Tracker.SendAsync(unchanged)).StatusCode);
        Assert.True((await TrackerServer.ReadAsync(await fixture.Browser.GetAsync("ui-api/tags"))).GetProperty("areTagsDefined").GetBoolean());
    }

    [Fact]
    public async Task A_tag_list_posted_by_a_tracker_gives_each_user_their_combinations()
    {
        // The typed list is emptied first; a tracker's post is accepted in this test, while the
        // watched-file test expects a post to be refused.
        await SetTypedTagListAsync("");

        var posted = await TrackerServer.ReadAsync(await Tracker.PostAsync("api/tagCombinationList", TrackerServer.V3(new
        {
            tagCombinations = new[] { "Common, Meeting" },
            userTagCombinationLists = new[]
            {
                new { users = new[] { PasswordSignInServer.Username }, tagCombinations = new[] { "Admin, Work" } },
                new { users = new[] { "bob@example.com" }, tagCombinations = new[] { "Bob, Work" } }
            }
        })));

        // The answer holds the common combinations plus those of the signed-in user only; Bob's
        // list is left out.
        Assert.Equal(["Common, Meeting", "Admin, Work"], Combinations(posted));
        // getAll=true returns all three: the common one plus both users' combinations.
        Assert.Equal(3, Combinations(await TrackerServer.ReadAsync(await Tracker.GetAsync("api/tagCombinationList?getAll=true"))).Length);
    }

    [Fact]
    public async Task A_watched_file_is_the_tag_list_and_trackers_cannot_replace_it()
    {
        var file = Path.Combine(fixture.Server.DataDir, "tags.txt");
        // The file lives in the server's data folder and is selected through the editor with
        // inputType File.
        await File.WriteAllTextAsync(file, "File, One\n");
        (await fixture.Browser.PostAsync("ui-api/tags/editTags", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["inputType"] = "File", ["fileLocation"] = file }))).EnsureSuccessStatusCode();
        Assert.Equal(["File, One"], await TrackerCombinationsAsync());

        await File.AppendAllTextAsync(file, "File, Two\n");
        // Polls up to 20 times at 500 ms until the server has picked up the appended line.
        for (var i = 0; i < 20 && (await TrackerCombinationsAsync()).Length < 2; i++)
        {
            await Task.Delay(500);
        }

        Assert.Equal(["File, One", "File, Two"], await TrackerCombinationsAsync());
        // While the list comes from a file, a tracker's posted list is answered with 400 Bad
        // Request.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Tracker.PostAsync("api/tagCombinationList", TrackerServer.V3(new { tagCombinations = new[] { "Other" } }))).StatusCode);
    }

    [Fact]
    public async Task Categories_are_added_checked_for_duplicate_names_and_deleted()
    {
        await fixture.RequestAsync("SaveCategoryRequest", new { categoryName = "Research", color = "#ff0000" });
        // The lower-case name still counts as a duplicate of "Research", so the comparison ignores
        // case.
        Assert.NotNull(await CategoryNameErrorAsync("research"));

        // After deleting id 1001 the name is free again, so that id is the category saved above.
        await fixture.RequestAsync("DeleteCategoryRequest", new { id = 1001 });
        Assert.Null(await CategoryNameErrorAsync("research"));
    }

    [Fact]
    public async Task Auto_tags_are_transferred_to_tags_where_the_tag_list_allows_them()
    {
        // Only the combination "Project A, Design" is allowed, and with allowAppendTags false the
        // list is not extended.
        await SetTypedTagListAsync("Project A, Design");
        var autoTags = await fixture.PublishAsync("auto-1", "CyveTor/AutoTags", "CyveTor/GroupList");
        // Group list 1 is {Project A, Design} and list 2 is {Other}; on 2026-02-03 activity 1 uses
        // list 1 and activity 2 uses list 2, and activity 3 on 2026-02-04 uses list 1.
        await fixture.PostChangesAsync(autoTags,
            TrackerServer.Create("group", 1, new { name = "Project A" }), TrackerServer.Create("group", 2, new { name = "Design" }),
            TrackerServer.Create("group", 3, new { name = "Other" }),
            TrackerServer.Create("groupList", 1, new { groupIds = new[] { 1, 2 } }), TrackerServer.Create("groupList", 2, new { groupIds = new[] { 3 } }),
            TrackerServer.Create("activity", 1, new { groupListId = 1, interval = "2026-02-03T08:00:00Z/2026-02-03T09:00:00Z" }),
            TrackerServer.Create("activity", 2, new { groupListId = 2, interval = "2026-02-03T10:00:00Z/2026-02-03T11:00:00Z" }),
            TrackerServer.Create("activity", 3, new { groupListId = 1, interval = "2026-02-04T08:00:00Z/2026-02-04T09:00:00Z" }));
        // The tag timeline is read before the transfer so that later reads return only the changes
        // the transfers make.
        var tagTimeline = await fixture.ServerTagTimelineAsync();

        var transfer = await fixture.RequestAsync("TransferAutoTagsToTagsRequest", new { date = "2026-02-03", tagMode = "Overwrite" });

        // Activity 2's "Other" is not in the tag list, so the day is transferred only partly.
        Assert.Equal(1, transfer.GetProperty("resultCode").GetInt32()); // SomeTagsNotAllowed
        var tags = (await fixture.ChangesAfterAsync(tagTimeline)).Where(c => c.GetProperty("entityType").GetString() == "group")
            .Select(c => c.GetProperty("values").GetProperty("name").GetString()).ToArray();
        // Only the allowed groups are created on the tag timeline; "Other" is not.
        Assert.Equal(["Project A", "Design"], tags);

        // A range of days is transferred in the background.
        await fixture.RequestAsync("TransferAutoTagsToTagsForRangeRequest", new { from = "2026-02-04", to = "2026-02-04", tagMode = "Overwrite", timelineKey = "auto-1" });
        // Waits until the background range transfer has added its changes after the first day's;
        // the last one must be the 2026-02-04 activity.
        var activities = await WaitForChangesAsync(tagTimeline, count: 5);
        Assert.StartsWith("2026-02-04T08:00", activities.Last().GetProperty("values").GetProperty("interval").GetString());
    }

    [Fact]
    public async Task The_tag_editor_renames_a_tag_and_a_tag_combination()
    {
        var tagTimeline = await fixture.ServerTagTimelineAsync();
        // The timeline returned after posting replaces the old one, so the waits below count only
        // the editor's changes.
        tagTimeline = await fixture.PostChangesAsync(tagTimeline,
            TrackerServer.Create("group", 1001, new { name = "Client X" }), TrackerServer.Create("group", 1002, new { name = "Support" }),
            TrackerServer.Create("groupList", 1001, new { groupIds = new[] { 1001, 1002 } }));

        await fixture.RequestAsync("RenameTagRequest", new { commonId = CommonGroup.CreateId(ReportGroupType.Tag, "Support"), newName = "Helpdesk" });
        // The tag rename must land first, because the combination renamed next is named with
        // "Helpdesk".
        await WaitForChangesAsync(tagTimeline, 1);
        // Only the first part changes, so the combination rename is expected to rename group
        // Client X and then touch the group list.
        await fixture.RequestAsync("RenameTagCombinationRequest",
            new { commonId = CommonGroup.CreateId(ReportGroupType.TagCombination, "Client X, Helpdesk"), newName = "Client Y, Helpdesk" });
        var changes = await WaitForChangesAsync(tagTimeline, 3);

        Assert.Equal("""{"name":"Helpdesk"}""", changes[0].GetProperty("values").GetRawText());
        Assert.Equal("""{"name":"Client Y"}""", changes[1].GetProperty("values").GetRawText());
        Assert.Equal("groupList", changes[2].GetProperty("entityType").GetString());
    }

    /// <summary>
    /// The tag editor's renames run in the background: waits until the timeline has the changes.
    /// </summary>
    private async Task<JsonElement[]> WaitForChangesAsync(JsonElement timeline, int count)
    {
        // Reads once, then retries up to 20 times at 500 ms; when fewer changes arrive it returns
        // what it has, and the caller's asserts fail.
        var changes = await fixture.ChangesAfterAsync(timeline);
        for (var i = 0; i < 20 && changes.Length < count; i++)
        {
            await Task.Delay(500);
            changes = await fixture.ChangesAfterAsync(timeline);
        }

        return changes;
    }

    private static string[] Combinations(JsonElement list) =>
        list.GetProperty("tagCombinations").EnumerateArray().Select(c => c.GetString()!).ToArray();

    private async Task<string[]> TrackerCombinationsAsync() =>
        Combinations(await TrackerServer.ReadAsync(await Tracker.GetAsync("api/tagCombinationList")));

    /// <summary>
    /// Sets a typed (Manual) list with appending turned off; a failed post fails the test at once.
    /// </summary>
    private async Task SetTypedTagListAsync(string tags) =>
        (await fixture.Browser.PostAsync("ui-api/tags/editTags", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["inputType"] = "Manual", ["manualTags"] = tags, ["allowAppendTags"] = "false" }))).EnsureSuccessStatusCode();

    private async Task<string?> CategoryNameErrorAsync(string categoryName)
    {
        var validation = await fixture.RequestAsync("ValidateCategoryNameRequest", new { categoryName });
        // A missing "error" property means the name is accepted, which is returned as null.
        return validation.TryGetProperty("error", out var error) ? error.GetString() : null;
    }
}
