/*
 * Plays a desktop tracker against a server through TrackerServer's Tracker client, and an
 * administrator through its Browser client and RequestAsync. Timeline writes are conditional: each
 * carries the lastChangeId or timestamp of the previous answer, and an older one is refused with
 * 409. Screenshots are uploaded, listed for 5 January, downloaded and deleted, once in the folder
 * store of the shared fixture and once in an Azure blob container on a server of its own. All
 * other tests share the one TrackerServer, so each uses its own timeline key and its own
 * screenshot sequence and day.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Azure.Storage.Blobs;

namespace CyraRel.Tests;

/// <summary>
/// What a desktop tracker does with the server (timelines, screenshots) and the administration pages around it.
/// </summary>
public class TrackerApiTests(TrackerServer fixture) : IClassFixture<TrackerServer>
{
    /// <summary>
    /// These bytes are uploaded as an image/png screenshot, and a download must give back exactly
    /// the same bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    private HttpClient Tracker => fixture.Tracker;

    [Fact]
    public async Task A_tracker_publishes_a_timeline_and_syncs_its_changes_and_properties()
    {
        // The answer's lastChangeId and timestamp are the state that the next conditional write
        // must name.
        var published = await fixture.PublishAsync("apps-1", "CyveTor/Applications");
        var firstChangeId = published.GetProperty("lastChangeId").GetString();

        var updated = await fixture.PostChangesAsync(published, TrackerServer.Create("group", 1, new { name = "Word" }));
        Assert.Equal(1, updated.GetProperty("changeCount").GetInt64());
        // Only changes after the published state are read, so the first is the group just created.
        var changes = await TrackerServer.ReadAsync(await Tracker.GetAsync($"api/timelines/apps-1/changes?afterChangeId={firstChangeId}"));
        Assert.Equal("Word", changes.GetProperty("changes")[0].GetProperty("values").GetProperty("name").GetString());

        // The properties name the timestamp of the update, not of the publish. By now the publish
        // timestamp is stale, and the test below shows it refused with 409.
        await TrackerServer.ReadAsync(await Tracker.PostAsync("api/timelines/apps-1/properties", TrackerServer.V3(new
        {
            timestamp = updated.GetProperty("timestamp").GetString(),
            properties = new[] { new { name = "layout", value = "compact" } }
        })));
        var read = await TrackerServer.ReadAsync(await Tracker.GetAsync("api/timelines/apps-1?includeAllPropertyValues=true"));
        Assert.Equal("compact", read.GetProperty("properties")[0].GetProperty("value").GetString());

        (await Tracker.DeleteAsync("api/timelines/apps-1")).EnsureSuccessStatusCode();
        // A deleted timeline is no longer found.
        Assert.Equal(HttpStatusCode.NotFound, (await Tracker.GetAsync("api/timelines/apps-1")).StatusCode);
    }

    [Fact]
    public async Task A_tracker_starts_from_the_api_home_and_follows_its_links()
    {
        await fixture.PostChangesAsync(await fixture.PublishAsync("home-1", "CyveTor/Applications"), TrackerServer.Create("group", 1, new { name = "Word" }));

        var home = await TrackerServer.ReadAsync(await Tracker.GetAsync("api"));
        // The API home is served both at api and at the server's root, as the same document.
        Assert.Equal(home.GetRawText(), (await TrackerServer.ReadAsync(await Tracker.GetAsync(""))).GetRawText());
        foreach (var rel in new[] { "cyvetor/tagcombinationlist", "cyvetor/screenshots", "cyvetor/clientsettings" })
        {
            await TrackerServer.ReadAsync(await Tracker.GetAsync(TrackerServer.Link(home, rel)));
        }

        // The token link takes a password grant as a form. It is sent from the server's Client
        // rather than the tracker's.
        var token = await fixture.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, TrackerServer.Link(home, "cyvetor/token"))
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "password", ["username"] = PasswordSignInServer.Username, ["password"] = PasswordSignInServer.Password })
        });
        Assert.NotEmpty((await TrackerServer.ReadAsync(token)).GetProperty("token").GetString()!);

        // A new tracker holds no change yet: it reads the timeline's changes from the first.
        var timeline = (await TrackerServer.ReadAsync(await Tracker.GetAsync(TrackerServer.Link(home, "cyvetor/timelines")))).GetProperty("timelines")
            .EnumerateArray().Single(t => t.GetProperty("timelineKey").GetString() == "home-1");
        var changes = await TrackerServer.ReadAsync(await Tracker.GetAsync(TrackerServer.Link(timeline, "cyvetor/getchanges")));
        Assert.Equal("Word", changes.GetProperty("changes")[0].GetProperty("values").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Stale_or_unfit_timeline_updates_are_refused()
    {
        var published = await fixture.PublishAsync("apps-2", "CyveTor/Applications");
        var updated = await fixture.PostChangesAsync(published, TrackerServer.Create("group", 1, new { name = "Word" }));

        // The publish's lastChangeId is stale after the update above, so the answer is 409 even
        // with no changes.
        Assert.Equal(HttpStatusCode.Conflict, (await Tracker.PostAsync("api/timelines/apps-2/changes", TrackerServer.V3(new
        {
            expectedLastChangeId = published.GetProperty("lastChangeId").GetString(),
            schema = TrackerServer.Schema("CyveTor/Applications"),
            changes = Array.Empty<object>()
        }))).StatusCode);
        // The publish's timestamp is stale as well.
        Assert.Equal(HttpStatusCode.Conflict, (await Tracker.PostAsync("api/timelines/apps-2/properties", TrackerServer.V3(new
        {
            timestamp = published.GetProperty("timestamp").GetString(),
            properties = new[] { new { name = "layout", value = "compact" } }
        }))).StatusCode);
        // Publishing an existing timeline key again is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Tracker.PostAsync("api/timelines",
            TrackerServer.V3(new { timelineKey = "apps-2", schema = TrackerServer.Schema("CyveTor/Applications") }))).StatusCode);
        // This uses the same stale timestamp but a valueHash that does not fit, and the answer is
        // 400, not 409. So the hash is refused before the timestamp is compared.
        Assert.Equal(HttpStatusCode.BadRequest, (await Tracker.PostAsync("api/timelines/apps-2/properties", TrackerServer.V3(new
        {
            timestamp = published.GetProperty("timestamp").GetString(),
            properties = new[] { new { name = "layout", value = "compact", valueHash = "not-its-hash" } }
        }))).StatusCode);
        // A schema the server does not know is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Tracker.PostAsync("api/timelines",
            TrackerServer.V3(new { timelineKey = "unknown-1", schema = new { name = "Other/Unknown", baseName = "Other/UnknownBase" } }))).StatusCode);

        // A compressed body is held to the request body limit (30 MB) once decompressed as well.
        using var compressed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, which writes
        // the last compressed block. ToArray below needs both.
        await using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            // 31,000,000 copies of one letter compress to far less than the limit but decompress
            // to more. The expectedLastChangeId is the current one, so only the decompressed size
            // can cause the 413.
            await TrackerServer.V3(new
            {
                expectedLastChangeId = updated.GetProperty("lastChangeId").GetString(),
                schema = TrackerServer.Schema("CyveTor/Applications"),
                changes = new[] { TrackerServer.Create("group", 2, new { name = new string('a', 31_000_000) }) }
            }).CopyToAsync(gzip);
        }

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Tracker.PostAsync("api/timelines/apps-2/changes", new ByteArrayContent(compressed.ToArray())
            { Headers = { ContentType = new MediaTypeHeaderValue(TrackerServer.V3MediaType), ContentEncoding = { "gzip" } } })).StatusCode);
    }

    [Fact]
    public Task A_tracker_uploads_lists_downloads_and_deletes_screenshots() => UploadListDownloadAndDeleteAsync(fixture, () => Task.CompletedTask);

    [Fact]
    public async Task Screenshots_in_an_azure_blob_container_are_listed_downloaded_and_deleted()
    {
        // Azurite's well-known development account, on the port .ci/run starts it on.
        var azurite = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
                      $"BlobEndpoint=http://127.0.0.1:{Environment.GetEnvironmentVariable("AZURITE_BLOB_PORT") ?? "10000"}/devstoreaccount1;";
        // Each run gets a container name of its own, deleted in finally.
        var container = new BlobContainerClient(azurite, $"shots{Guid.NewGuid():N}");
        // The storage provider is a setting written before the server starts, so this test starts
        // a server of its own instead of using the fixture.
        var server = new TrackerServer(new ServerProcess($"addadmin -u {PasswordSignInServer.Username} -p {PasswordSignInServer.Password}", s => TrackerServer.WriteSettings(s.DataDir,
            $$""", "screenshots": { "storageProviderName": "AzureBlob", "azureBlob": { "connectionString": "{{azurite}}", "containerName": "{{container.Name}}" } }""")));
        try
        {
            // This server is not a class fixture, so it is initialized here and disposed in
            // finally.
            await server.InitializeAsync();
            // Named relative to the container: user, device store, day, file.
            await UploadListDownloadAndDeleteAsync(server, async () =>
                Assert.Matches(@"^\d+/[^/]+/2026-01-05/[^/]+\.png$", Assert.Single(await container.GetBlobsAsync().Select(b => b.Name).ToArrayAsync())));
        }
        finally
        {
            await server.DisposeAsync();
            await container.DeleteIfExistsAsync();
        }
    }

    /// <summary>
    /// Screenshots turned on at run time: one uploaded is listed and downloads whole (then <paramref name="stored"/>
    /// checks the store), and deleting it leaves none listed.
    /// </summary>
    private static async Task UploadListDownloadAndDeleteAsync(TrackerServer server, Func<Task> stored)
    {
        await server.PublishAsync("shots-1", "CyveTor/Applications");
        (await server.Browser.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true", null)).EnsureSuccessStatusCode();

        (await UploadAsync(server, sequence: 1)).EnsureSuccessStatusCode();
        var settings = await TrackerServer.ReadAsync(await server.Tracker.GetAsync("api/screenshots"));
        Assert.True(settings.GetProperty("enabled").GetBoolean());
        // Single checks that exactly one screenshot of 5 January is listed for the device.
        var url = (await ListAsync(server)).Single().GetProperty("url").GetString()!;
        Assert.Equal(Png, await server.Tracker.GetByteArrayAsync(url));
        await stored();

        (await server.Tracker.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"api/screenshots/{TrackerServer.DeviceId}/byquery")
            { Content = TrackerServer.V3(new { sequences = new[] { 1 } }) })).EnsureSuccessStatusCode();
        // The deletion is stored and carried out by the stored-request round that runs every minute.
        for (var i = 0; i < 70 && (await ListAsync(server)).Length > 0; i++)
        {
            await Task.Delay(1000);
        }

        // The test fails if the round has not removed the screenshot within 70 tries of one second
        // each.
        Assert.Empty(await ListAsync(server));
    }

    [Fact]
    public async Task Screenshot_settings_choose_the_folder_and_can_refuse_screenshots()
    {
        await fixture.PublishAsync("shots-2", "CyveTor/Applications");
        // The folder is passed as a query value below, so it is escaped there.
        var folder = Path.Combine(fixture.Server.DataDir, "OtherScreenshots");
        (await fixture.Browser.PostAsync($"ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=false&path={Uri.EscapeDataString(folder)}&daysLimitValue=10", null))
            .EnsureSuccessStatusCode();

        var settings = await TrackerServer.ReadAsync(await fixture.Browser.GetAsync("ui-api/screenshotsSettings"));
        Assert.Equal(folder, settings.GetProperty("dir").GetString());
        (await UploadAsync(fixture, sequence: 5, day: "2026-01-07")).EnsureSuccessStatusCode();
        // Files are found by the sequence in their name. Their day, 7 January, stays outside the 5
        // January list window that the other screenshot tests check.
        Assert.Single(Directory.GetFiles(folder, "*_5_*.png", SearchOption.AllDirectories));

        (await fixture.Browser.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        // With screenshots turned off, an upload is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(fixture, sequence: 6, day: "2026-01-07")).StatusCode);
    }

    [Fact]
    public async Task An_upload_whose_content_type_is_not_a_media_type_is_refused_and_nothing_is_written()
    {
        await fixture.PublishAsync("shots-3", "CyveTor/Applications");
        (await fixture.Browser.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true", null)).EnsureSuccessStatusCode();

        var content = new ByteArrayContent(Png);
        // TryAddWithoutValidation lets the malformed content type past HttpClient's own header
        // checks, so that the server receives it.
        content.Headers.TryAddWithoutValidation("Content-Type", "image/png/../../../../../escaped");
        var upload = await Tracker.PostAsync($"api/screenshots/{TrackerServer.DeviceId}?time=2026-01-08T08:30:00Z&width=800&height=600&sequence=9", content);

        Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
        // Neither a file named after the path segments nor one with sequence 9 is written anywhere
        // under the data folder.
        Assert.Empty(Directory.GetFiles(fixture.Server.DataDir, "*escaped*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(fixture.Server.DataDir, "*_9_*", SearchOption.AllDirectories));

        // An upload with no content type at all is refused as well, with this message.
        var noContentType = await Tracker.PostAsync($"api/screenshots/{TrackerServer.DeviceId}?time=2026-01-08T08:31:00Z&width=800&height=600&sequence=10", new ByteArrayContent(Png));
        Assert.Equal(HttpStatusCode.BadRequest, noContentType.StatusCode);
        Assert.Contains("Invalid content type.", await noContentType.Content.ReadAsStringAsync());
        Assert.Empty(Directory.GetFiles(fixture.Server.DataDir, "*_10_*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_teams_tracker_settings_profile_reaches_a_user_as_soon_as_they_join_the_team()
    {
        var before = await Tracker.GetAsync("api/clientSettings");
        // Before the user is in a team, the settings hold no blurScreenshots.
        Assert.DoesNotContain("blurScreenshots", await before.Content.ReadAsStringAsync());

        // Saving Team 1 with user 1 as its member is the only change between the two reads.
        await fixture.RequestAsync("SaveTeamRequest", new { teamName = "Team 1", selectedUsers = Array.Empty<string>(), selectedUserIds = new[] { 1 } });

        var after = await Tracker.GetAsync("api/clientSettings");
        Assert.Contains("\"blurScreenshots\":true", await after.Content.ReadAsStringAsync());
        // The ETag header changes with the settings, so a tracker comparing ETags sees the new
        // profile.
        Assert.NotEqual(before.Headers.GetValues("CyveTor-ClientSettings-ETag").Single(), after.Headers.GetValues("CyveTor-ClientSettings-ETag").Single());
    }

    [Fact]
    public async Task The_day_view_lists_the_devices_timelines_and_refuses_editing_as_another_user()
    {
        await fixture.PublishAsync("day-1", "CyveTor/Applications");

        var dayView = await fixture.RequestAsync("GetDayViewTimelinesRequest", new { includeHidden = false });
        // This is the device with the test's DeviceId, under the first user of the day view.
        var device = dayView.GetProperty("users")[0].GetProperty("environments").EnumerateArray()
            .Single(e => e.GetProperty("environmentId").GetString() == TrackerServer.DeviceId);
        Assert.Equal("Laptop", device.GetProperty("name").GetString());
        Assert.Contains(device.GetProperty("timelines").EnumerateArray(), t => t.GetProperty("timelineKey").GetString() == "day-1");
        Assert.Contains("\"id\":\"device-1\"", (await fixture.RequestAsync("GetDevicesForUserRequest", new { })).GetRawText());

        // Hiding the device drops it from the day view unless includeHidden is set.
        await fixture.RequestAsync("SaveDeviceOrderRequest", new { saveDeviceOrderViewModel = new[] { new { environmentId = TrackerServer.DeviceId, isVisible = false } } });
        Assert.DoesNotContain(TrackerServer.DeviceId, (await fixture.RequestAsync("GetDayViewTimelinesRequest", new { includeHidden = false })).GetRawText());
        Assert.Contains(TrackerServer.DeviceId, (await fixture.RequestAsync("GetDayViewTimelinesRequest", new { includeHidden = true })).GetRawText());

        Assert.False((await fixture.RequestAsync("GetCanEditAsAnotherUserRequest", new { })).GetProperty("canEditAsAnotherUser").GetBoolean());
        // Asking for another user's day view, with user 999, is forbidden for a user who cannot
        // edit as another user.
        Assert.Equal(HttpStatusCode.Forbidden,
            (await fixture.Browser.PostAsJsonAsync("ui-api/requests/GetDayViewTimelinesRequest", new { userId = 999, includeHidden = false })).StatusCode);
    }

    [Fact]
    public async Task The_deployment_file_downloads_with_the_server_address()
    {
        Assert.Equal(JsonValueKind.Object, (await TrackerServer.ReadAsync(await fixture.Browser.GetAsync("ui-api/setup"))).ValueKind);

        // POST downloads the deployment file as an attachment.
        var download = await fixture.Browser.PostAsync("ui-api/setup", null);
        Assert.Equal("CyveTorTrackerSettings.json", download.Content.Headers.ContentDisposition?.FileName);
        // The file's server url is the address the test reaches the server at, without its
        // trailing slash.
        Assert.Equal(fixture.Server.Client.BaseAddress!.ToString().TrimEnd('/'),
            (await TrackerServer.ReadAsync(download)).GetProperty("server").GetProperty("url").GetString());

        // checkUser answers 0 for the signed-in administrator's name and 1 for an unknown name.
        Assert.Equal("0", await CheckUserAsync(PasswordSignInServer.Username));
        Assert.Equal("1", await CheckUserAsync("nobody@example.com"));
    }

    /// <summary>
    /// This gives the raw body text, compared as a string.
    /// </summary>
    private async Task<string> CheckUserAsync(string clientUsername) =>
        await (await fixture.Browser.PostAsJsonAsync("ui-api/setup/checkUser", new { clientUsername })).Content.ReadAsStringAsync();

    /// <summary>
    /// The default day at 08:30 UTC falls inside the window of ListAsync.
    /// </summary>
    private static Task<HttpResponseMessage> UploadAsync(TrackerServer server, int sequence, string day = "2026-01-05") =>
        server.Tracker.PostAsync($"api/screenshots/{TrackerServer.DeviceId}?time={day}T08:30:00Z&width=800&height=600&sequence={sequence}",
            new ByteArrayContent(Png) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } });

    /// <summary>
    /// Lists the device's screenshots only from 5 January 00:00 to 6 January 00:00 UTC.
    /// </summary>
    private static async Task<JsonElement[]> ListAsync(TrackerServer server) =>
        (await TrackerServer.ReadAsync(await server.Tracker.GetAsync($"api/screenshots/{TrackerServer.DeviceId}/list?fromTime=2026-01-05T00:00:00Z&toTime=2026-01-06T00:00:00Z")))
        .GetProperty("screenshots").EnumerateArray().ToArray();
}
