using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CyraRel.Tests;

/// <summary>
/// A mail server whose SMTP server takes connections but never answers, so that sending mail waits.
/// </summary>
public sealed class SilentSmtpServer : MailServer
{
    private readonly TcpListener _silent = new(IPAddress.Loopback, 0);

    protected override Task<object> SettingsAsync()
    {
        _silent.Start();
        return Task.FromResult<object>(new
        {
            email = new { hostName = "127.0.0.1", port = ((IPEndPoint)_silent.LocalEndpoint).Port, fromAddress = "cyvetor@example.com" }
        });
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _silent.Stop();
    }
}

public class AdministrationTests(SilentSmtpServer fixture) : IClassFixture<SilentSmtpServer>
{
    [Fact]
    public async Task General_settings_saved_by_the_administrator_apply()
    {
        await fixture.ReadJsonAsync("ui-api/generalSettings?serverUrl=http://cyvetor.example.com/&language=en&firstDayOfWeek=0&hourFormat24=false" +
                                       "&dateFormat=dd.MM.yyyy&decimalSeparator=,&csvDelimiter=;&exportDateFormat=Iso&timeZone=Europe/Berlin", new { });

        Assert.Equal("http://cyvetor.example.com/", (await fixture.ReadJsonAsync("ui-api/generalSettings/getSettingsUIData")).GetProperty("serverUrl").GetString());
        var general = await fixture.ReadJsonAsync("ui-api/generalSettings");
        Assert.Equal(0, general.GetProperty("firstDayOfWeek").GetInt32());
        Assert.Equal("dd.MM.yyyy", general.GetProperty("dateFormat").GetString());
        Assert.Equal("Europe/Berlin", general.GetProperty("timeZone").GetString());
    }

    [Fact]
    public async Task The_password_policy_takes_only_lengths_from_6_to_99()
    {
        await fixture.ReadJsonAsync("ui-api/generalSettings/savePasswordPolicy?minPasswordLength=12&minPasswordCharacterGroups=2", new { });
        await fixture.ReadJsonAsync("ui-api/generalSettings/savePasswordPolicy?minPasswordLength=5&minPasswordCharacterGroups=1", new { });

        var policy = await fixture.ReadJsonAsync("ui-api/generalSettings/getPasswordPolicy");
        Assert.Equal(12, policy.GetProperty("minPasswordLength").GetInt32());
        var validation = await fixture.ReadJsonAsync("ui-api/account/validatePassword", new { password = "Secret-123" });
        Assert.False(validation.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task A_users_preferences_are_kept()
    {
        await fixture.ReadJsonAsync("ui-api/generalSettings/saveTheme?darkTheme=true", new { });
        await fixture.ReadJsonAsync("ui-api/generalSettings/saveLeftMenuCollapsed?isLeftMenuCollapsed=true", new { });
        await fixture.ReadJsonAsync("ui-api/requests/AddOrRemoveFavoriteLinkRequest", new { url = "/reports/timesheet", add = true, type = 1 });
        await fixture.ReadJsonAsync("ui-api/calendar/addOrRemovePinnedItem?itemId=1", new { });

        var general = await fixture.ReadJsonAsync("ui-api/generalSettings");
        Assert.True(general.GetProperty("darkTheme").GetBoolean());
        Assert.True(general.GetProperty("isLeftMenuCollapsed").GetBoolean());
        var links = await fixture.ReadJsonAsync("ui-api/requests/GetFavoriteLinksRequest", new { type = 1 });
        Assert.Equal("/reports/timesheet", links.GetProperty("favoriteLinks").EnumerateArray().Single().GetString());
        var calendar = await fixture.ReadJsonAsync("ui-api/requests/GetCalendarChartRequest", new { from = "2026-01-01", to = "2026-01-31" });
        Assert.True(calendar.GetProperty("users")[0].GetProperty("isPinned").GetBoolean());
    }

    [Fact]
    public async Task Diagnostics_give_the_logs_and_the_report_progress()
    {
        using var logs = new ZipArchive(await (await fixture.SendAsync("ui-api/diagnostics/getLogs")).Content.ReadAsStreamAsync());
        using var log = new StreamReader(logs.GetEntry("CyraRel.log")!.Open());
        Assert.Contains("ServerDiagnosticsReportLogEntry", await log.ReadToEndAsync());

        await fixture.ReadJsonAsync("ui-api/diagnostics/resetStatistics", new { });
        Assert.True((await fixture.ReadJsonAsync("ui-api/diagnostics/getReportProgress")).GetProperty("upToDate").GetBoolean());
    }

    [Fact]
    public async Task Without_a_valid_licence_key_one_user_stays_the_limit()
    {
        var check = await fixture.ReadJsonAsync("ui-api/license/check?licenseName=Acme&licenseKey=ABCD-EFGH-IJKL");
        await fixture.ReadJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Acme", licenseKey = "ABCD-EFGH-IJKL" });

        Assert.Equal("Invalid", check.GetProperty("errorMessage").GetString());
        Assert.Equal(JsonValueKind.Undefined, (await fixture.ReadJsonAsync("ui-api/license")).ValueKind);
        Assert.False((await fixture.ReadJsonAsync("ui-api/users/isUserCountBelowLicenseLimit")).GetBoolean());

        await fixture.ReadJsonAsync("ui-api/license", new { licenseType = "trial" });
        var trial = await fixture.ReadJsonAsync("ui-api/license");
        Assert.Equal("trial", trial.GetProperty("licenseType").GetString());
        Assert.Equal(1, trial.GetProperty("quantity").GetInt32());
    }

    [Fact]
    public async Task A_long_task_reports_to_the_event_stream_and_can_be_cancelled()
    {
        using var events = await OpenEventsAsync();
        await fixture.ReadJsonAsync("ui-api/requests/SaveEmailReportRequest", new
        {
            mailReportId = (string?)null, recipients = new[] { "boss@example.com" }, recipientIds = Array.Empty<int>(), isDailySelected = true,
            isWeeklySelected = false, isMonthlySelected = false, isAnnualSelected = false, emailReportType = 0, overtimeThreshold = 0
        });
        var id = (await fixture.ReadJsonAsync("ui-api/requests/GetMailingSettingsRequest", new { })).GetProperty("mailReports")[0].GetProperty("id").GetString();

        await fixture.ReadJsonAsync("ui-api/requests/SendMailReportRequest", new { mailReportId = id });
        Assert.Equal("event: NotificationsSavedEvent", await events.ReadLineAsync());
        Assert.True((await fixture.ReadJsonAsync("ui-api/requests/SendMailReportRequest", new { mailReportId = id })).GetProperty("alreadySending").GetBoolean());
        await fixture.ReadJsonAsync("ui-api/requests/CancelLongRunningTaskRequest", new { singleInstanceKey = "SendMailReport" });

        var notification = await WaitForNotificationAsync(n => n.GetProperty("type").GetInt32() != 2);
        Assert.Contains("canceled", notification.GetProperty("content").GetString());
        await fixture.ReadJsonAsync("ui-api/notifications/markAsRead", new { notificationIds = new[] { notification.GetProperty("id").GetInt32() } });
        Assert.False((await WaitForNotificationAsync(_ => true)).GetProperty("isNew").GetBoolean());
    }

    private async Task<StreamReader> OpenEventsAsync()
    {
        var response = await fixture.SendAsync("ui-api/events", completion: HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        return new StreamReader(await response.Content.ReadAsStreamAsync());
    }

    private async Task<JsonElement> WaitForNotificationAsync(Func<JsonElement, bool> predicate)
    {
        for (var tenths = 0; tenths < 100; tenths++)
        {
            var notification = (await fixture.ReadJsonAsync("ui-api/notifications")).EnumerateArray().SingleOrDefault();
            if (notification.ValueKind != JsonValueKind.Undefined && predicate(notification))
            {
                return notification;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("No such notification.");
    }
}
