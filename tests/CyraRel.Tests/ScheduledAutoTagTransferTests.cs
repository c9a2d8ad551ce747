/*
 * Runs real server processes over one data folder to check that auto tags become tags. The first
 * test stops a server and starts a second one on the same folder in another time zone. It then
 * polls the tag timeline until the day-end job adds an activity. The second test transfers auto
 * tags by request and reads the total from a daily mail report caught by a local SMTP server.
 * StartAsync writes the settings and signs in through TrackerServer, and Tagged builds the changes
 * both tests publish.
 */
using System.Net;
using System.Text.Json;
using netDumbster.smtp;

namespace CyraRel.Tests;

public class ScheduledAutoTagTransferTests : IDisposable
{
    /// <summary>
    /// Every server a test starts shares this folder, and passing it to ServerProcess leaves it in
    /// place between runs. Dispose deletes it after the test.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrarel-autotag-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task The_day_end_job_transfers_yesterdays_auto_tags_of_users_who_turned_it_on()
    {
        // Turned on "from today" where the clock is 12 hours behind UTC, the transfer runs at the next start where the
        // clock is 14 hours ahead: there, yesterday is a day the transfer is on for.
        var yesterday = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(14)).AddDays(-1).ToString("yyyy-MM-dd");
        JsonElement tagTimeline;
        // Etc/GMT+12 is the IANA name for 12 hours behind UTC, so the two clocks are 26 hours
        // apart. The UTC+14 yesterday therefore falls on or after the UTC-12 day the transfer was
        // turned on. For example, at 05:00 UTC it is 17:00 on 9 March in UTC-12 and 19:00 on 10
        // March in UTC+14, whose yesterday is 9 March.
        var first = await StartAsync("Etc/GMT+12");
        try
        {
            await first.RequestAsync("SaveAutoTagTransferScheduledRequest", new { enabled = true });
            Assert.True((await first.RequestAsync("GetAutoTagTransferScheduledRequest", new { })).GetProperty("enabled").GetBoolean());
            // The auto-tag timeline gets a 06:00-08:00 UTC activity on yesterday's date, tagged
            // Project A through group list 1.
            await first.PostChangesAsync(await first.PublishAsync("auto-1", "CyveTor/AutoTags", "CyveTor/GroupList"),
                TrackerServer.Create("group", 1, new { name = "Project A" }), TrackerServer.Create("groupList", 1, new { groupIds = new[] { 1 } }),
                TrackerServer.Create("activity", 1, new { groupListId = 1, interval = $"{yesterday}T06:00:00Z/{yesterday}T08:00:00Z" }));
            // The server tag timeline is read before the stop so that the second run looks only at
            // changes made after it.
            tagTimeline = await first.ServerTagTimelineAsync();
            // The SIGINT stop must give exit code 0, which ends the first process before the
            // second one starts on the same data folder.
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
            // Up to 90 one-second polls, about 90 seconds, cover the jobs' first run a minute
            // after the start.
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

    [Fact]
    public async Task The_summary_report_counts_transferred_auto_tags_once()
    {
        // netDumbster listens on loopback at a free port, and the server's email settings below
        // point at that port.
        using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(ServerProcess.FreePort()).Build();
        // The server runs on UTC, so this date is also the server's today.
        var today = DateOnly.FromDateTime(DateTime.UtcNow).ToString("yyyy-MM-dd");
        // The $$ raw string keeps single braces literal and fills in only the doubled ones. The
        // fragment starts with a comma because StartAsync appends it after the general section.
        var server = await StartAsync("UTC", $$""", "email": { "hostName": "127.0.0.1", "port": {{smtp.Configuration.Port}}, "fromAddress": "cyvetor@example.com" }""");
        try
        {
            // Project A arrives as an auto tag from 00:00 to 02:00, and Project B as a tag from
            // 03:00 to 04:00.
            await server.PostChangesAsync(await server.PublishAsync("auto-1", "CyveTor/AutoTags", "CyveTor/GroupList"), Tagged("Project A", today, "00:00", "02:00"));
            await server.PostChangesAsync(await server.PublishAsync("tags-1", "CyveTor/Tags"), Tagged("Project B", today, "03:00", "04:00"));
            await server.ServerTagTimelineAsync();
            // After the Overwrite transfer, the report must show 2 + 1 = 3 hours, with Project A's
            // 2 hours counted once.
            await server.RequestAsync("TransferAutoTagsToTagsRequest", new { date = today, tagMode = "Overwrite" });

            await server.RequestAsync("SaveEmailReportRequest", new
            {
                mailReportId = (string?)null, recipients = new[] { "boss@example.com" }, recipientIds = Array.Empty<int>(), isDailySelected = true,
                isWeeklySelected = false, isMonthlySelected = false, isAnnualSelected = false, emailReportType = 0, overtimeThreshold = 0
            });
            // The daily report just saved is read back to get its id.
            var report = (await server.RequestAsync("GetMailingSettingsRequest", new { })).GetProperty("mailReports")[0];
            await server.RequestAsync("SendMailReportRequest", new { mailReportId = report.GetProperty("id").GetString() });
            // Polls up to 300 times at 100 ms, about 30 seconds, for the mail to arrive.
            for (var i = 0; i < 300 && smtp.ReceivedEmailCount == 0; i++)
            {
                await Task.Delay(100);
            }

            Assert.Contains("Total: 3:00", smtp.ReceivedEmail.Single().MessageParts[0].BodyData);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    /// <summary>
    /// Group 1 goes into group list 1 and the activity points at that list. The times carry Z, so
    /// they are UTC whatever zone the server uses.
    /// </summary>
    private static object[] Tagged(string tag, string day, string from, string to) =>
    [
        TrackerServer.Create("group", 1, new { name = tag }), TrackerServer.Create("groupList", 1, new { groupIds = new[] { 1 } }),
        TrackerServer.Create("activity", 1, new { groupListId = 1, interval = $"{day}T{from}:00Z/{day}T{to}:00Z" })
    ];

    private static bool IsActivity(JsonElement change) => change.GetProperty("entityType").GetString() == "activity";

    /// <summary>
    /// Each call rewrites the settings in the shared folder, so a restart can change the time zone.
    /// </summary>
    private async Task<TrackerServer> StartAsync(string timeZoneId, string moreSettings = "")
    {
        TrackerServer.WriteSettings(_dataDir, $$""", "general": { "timeZoneId": "{{timeZoneId}}" }{{moreSettings}}""");
        // addadmin creates the administrator TrackerServer signs in with, and the given dataDir is
        // left in place when the process is disposed.
        var server = new TrackerServer(new ServerProcess($"addadmin -u {PasswordSignInServer.Username} -p {PasswordSignInServer.Password}", dataDir: _dataDir));
        await server.InitializeAsync();
        return server;
    }
}
