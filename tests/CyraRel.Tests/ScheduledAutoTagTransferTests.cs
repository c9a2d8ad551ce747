using System.Text.Json;

namespace CyraRel.Tests;

public class ScheduledAutoTagTransferTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrarel-autotag-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task The_day_end_job_transfers_yesterdays_auto_tags_of_users_who_turned_it_on()
    {
        // Turned on "from today" where the clock is 12 hours behind UTC, the transfer runs at the next start where the
        // clock is 14 hours ahead: there, yesterday is a day the transfer is on for.
        var yesterday = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(14)).AddDays(-1).ToString("yyyy-MM-dd");
        JsonElement tagTimeline;
        var first = await StartAsync("Etc/GMT+12");
        try
        {
            await first.RequestAsync("SaveAutoTagTransferScheduledRequest", new { enabled = true });
            Assert.True((await first.RequestAsync("GetAutoTagTransferScheduledRequest", new { })).GetProperty("enabled").GetBoolean());
            await first.PostChangesAsync(await first.PublishAsync("auto-1", "CyveTor/AutoTags", "CyveTor/GroupList"),
                TrackerServer.Create("group", 1, new { name = "Project A" }), TrackerServer.Create("groupList", 1, new { groupIds = new[] { 1 } }),
                TrackerServer.Create("activity", 1, new { groupListId = 1, interval = $"{yesterday}T06:00:00Z/{yesterday}T08:00:00Z" }));
            tagTimeline = await first.ServerTagTimelineAsync();
            Assert.Equal(0, await first.Server.StopAsync());
        }
        finally
        {
            await first.DisposeAsync();
        }

        var second = await StartAsync("Etc/GMT-14");
        try
        {
            // The day-end jobs run a minute after the start, then every 15 minutes.
            var changes = await second.ChangesAfterAsync(tagTimeline);
            for (var i = 0; i < 90 && !changes.Any(IsActivity); i++)
            {
                await Task.Delay(1000);
                changes = await second.ChangesAfterAsync(tagTimeline);
            }

            Assert.Contains(changes, IsActivity);
        }
        finally
        {
            await second.DisposeAsync();
        }
    }

    private static bool IsActivity(JsonElement change) => change.GetProperty("entityType").GetString() == "activity";

    private async Task<TrackerServer> StartAsync(string timeZoneId)
    {
        TrackerServer.WriteSettings(_dataDir, $$""", "general": { "timeZoneId": "{{timeZoneId}}" }""");
        var server = new TrackerServer(new ServerProcess($"addadmin -u {PasswordSignInServer.Username} -p {PasswordSignInServer.Password}", dataDir: _dataDir));
        await server.InitializeAsync();
        return server;
    }
}
