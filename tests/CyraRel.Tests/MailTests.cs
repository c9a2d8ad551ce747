/*
 * Tests the mail the server sends: email reports, the scheduled day-end mails, the SMTP test mail
 * and password reset mails, all received by an in-process SMTP server. MailServer builds that SMTP
 * server on a free loopback port and writes the settings from SettingsAsync into the data folder.
 * It then starts the server with an administrator and signs in for a bearer token. Tests send
 * requests through SendAsync or ReadJsonAsync and wait for delivery with WaitForMailsAsync.
 * DueReportsMailServer adds reports that are due for the day-end jobs, and RelayMailServer sends
 * mail through a web relay instead of SMTP settings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyraRel.Stubs.Mail;
using netDumbster.smtp;

namespace CyraRel.Tests;

/// <summary>
/// A multi-method server whose administrator is signed in, with an in-process SMTP server that receives its mail.
/// </summary>
public class MailServer : IAsyncLifetime
{
    private string _accessToken = null!;

    /// <summary>
    /// The port is fixed when the fixture is built, before InitializeAsync, so that SettingsAsync
    /// can put it into the settings.
    /// </summary>
    public SimpleSmtpServer Smtp { get; } = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(ServerProcess.FreePort()).Build();

    public MultiMethodServer Admin { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The settings are built first because the server's settings file is written from them,
        // and RelayMailServer's override starts the relay there.
        var settings = await SettingsAsync();
        Admin = new MultiMethodServer(new ServerProcess($"addadmin -u {MultiMethodServer.Username} -p {MultiMethodServer.Password}",
            s => File.WriteAllText(Path.Combine(s.DataDir, "CyraRelSettings.json"), JsonSerializer.Serialize(settings))));
        await Admin.InitializeAsync();
        // The token is kept for SendAsync, which adds it to every request.
        _accessToken = (await MultiMethodServer.ReadTokensAsync(await Admin.RedeemCodeAsync(await Admin.AuthorizeAsync()))).AccessToken;
    }

    /// <summary>
    /// The server's settings (CyraRelSettings.json in its data folder).
    /// </summary>
    protected virtual Task<object> SettingsAsync() => Task.FromResult<object>(new
    {
        email = new { hostName = "127.0.0.1", port = Smtp.Configuration.Port, fromAddress = "cyvetor@example.com", fromName = "CyveTor" }
    });

    /// <summary>
    /// Sends a request as the signed-in administrator: a POST with the body as JSON, else a GET.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(string path, object? body = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead) =>
        Admin.Server.Client.SendAsync(new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _accessToken) },
            Content = body == null ? null : JsonContent.Create(body)
        }, completion);

    /// <summary>
    /// Sends the request, asserts success with the body as the failure message, and parses the
    /// body; an empty body gives a default JsonElement.
    /// </summary>
    public async Task<JsonElement> ReadJsonAsync(string path, object? body = null)
    {
        var response = await SendAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Waits until the recipient has the number of mails given, and gives them.
    /// </summary>
    public async Task<SmtpMessage[]> WaitForMailsAsync(string recipient, int count = 1, int seconds = 30)
    {
        // Polls ten times per second, so the default of 30 seconds gives 300 tries.
        for (var tenths = 0; tenths < seconds * 10; tenths++)
        {
            // Counts the mails that have the recipient among their To addresses. Mails to other
            // recipients are ignored, but earlier mails to the same recipient count too.
            var mails = Smtp.ReceivedEmail.Where(m => m.ToAddresses.Any(a => a.Address == recipient)).ToArray();
            if (mails.Length >= count)
            {
                return mails;
            }

            await Task.Delay(100);
        }

        // On timeout, the failure message includes the server log; Assert.Fail throws, so the
        // empty return is never reached.
        Assert.Fail($"{recipient} did not get {count} mail(s):\n" + File.ReadAllText(Path.Combine(Admin.Server.DataDir, "Logs", "CyraRel.log")));
        return [];
    }

    public virtual async Task DisposeAsync()
    {
        // Stops the server before the SMTP server it sends to.
        await Admin.DisposeAsync();
        Smtp.Stop();
    }
}

/// <summary>
/// A mail server whose settings hold an email report and a timesheet email report that are due, so that the day-end
/// jobs (a minute after the start) send them.
/// </summary>
public sealed class DueReportsMailServer : MailServer
{
    /// <summary>
    /// Both reports are in the settings file before start. One is the daily email report to a
    /// single recipient; the other is a timesheet report.
    /// </summary>
    protected override Task<object> SettingsAsync() => Task.FromResult<object>(new
    {
        email = new { hostName = "127.0.0.1", port = Smtp.Configuration.Port, fromAddress = "cyvetor@example.com" },
        emailReporting = new { reports = new[] { new { id = "day-end", isDailySelected = true, recipients = new[] { "dayend@example.com" }, recipientIds = Array.Empty<int>() } } },
        emailTimesheet = new
        {
            reports = new[]
            {
                new
                {
                    // Runs daily at midnight, and its update time is long before the server
                    // starts, so the day-end run finds it due. It covers yesterday, which has no
                    // tracked time.
                    id = "timesheet", name = "Hours", schedule = new { frequency = "Daily", timeOfDay = "00:00:00" },
                    timesheet = new { dataSources = Array.Empty<object>(), dateRangeType = "Yesterday", groupBy = "Days", totalBy = "All" },
                    email = new { recipients = new[] { "timesheet@example.com" }, attachmentType = "Csv" },
                    updatedUtcTime = "2020-01-01T00:00:00Z"
                }
            }
        }
    });
}

public class MailTests(DueReportsMailServer fixture) : IClassFixture<DueReportsMailServer>
{
    [Fact]
    public async Task An_email_report_sent_now_arrives_over_smtp()
    {
        // Saving with a null id creates a new report. Its id is found by its recipient, because
        // the fixture already holds the day-end report.
        await fixture.ReadJsonAsync("ui-api/requests/SaveEmailReportRequest", Report(["boss@example.com"], isDailySelected: true));
        var settings = await fixture.ReadJsonAsync("ui-api/requests/GetMailingSettingsRequest", new { });
        Assert.True(settings.GetProperty("mailingEnabled").GetBoolean());
        var id = settings.GetProperty("mailReports").EnumerateArray().Single(r => r.GetProperty("recipients")[0].GetString() == "boss@example.com").GetProperty("id").GetString();

        // Asks the server to send the report now, not on its schedule.
        var sent = await fixture.ReadJsonAsync("ui-api/requests/SendMailReportRequest", new { mailReportId = id });

        // alreadySending is false, so this call started the send.
        Assert.False(sent.GetProperty("alreadySending").GetBoolean());
        var mail = (await fixture.WaitForMailsAsync("boss@example.com")).Single();
        Assert.StartsWith("Summary report", mail.Subject);
        Assert.Equal("cyvetor@example.com", mail.FromAddress.Address);
        Assert.Contains("Admin", mail.MessageParts[0].BodyData);
    }

    [Fact]
    public async Task The_day_end_jobs_send_the_due_email_report_and_timesheet()
    {
        // The day-end jobs start about a minute after the server, so this waits up to two minutes
        // instead of the default 30 seconds. The timesheet is then awaited with the default wait.
        var summary = (await fixture.WaitForMailsAsync("dayend@example.com", seconds: 120)).Single();
        var timesheet = (await fixture.WaitForMailsAsync("timesheet@example.com")).Single();

        Assert.StartsWith("Summary report", summary.Subject);
        Assert.Equal("Hours", timesheet.Subject);
        // Yesterday has no tracked time, so the timesheet mail says there is nothing to report.
        Assert.Contains("There is no time to report", timesheet.MessageParts[0].BodyData);
    }

    [Fact]
    public async Task An_email_report_without_a_period_is_refused()
    {
        // SendAsync is used instead of ReadJsonAsync, which would fail the test on the expected
        // 400 status.
        var response = await fixture.SendAsync("ui-api/requests/SaveEmailReportRequest", Report(["boss@example.com"], isDailySelected: false));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task The_administrator_saves_the_email_settings_and_tests_them_on_the_recipients_given()
    {
        var read = await fixture.ReadJsonAsync("ui-api/emailSettings");
        // Reuses the host and port read back, so the saved settings still reach the in-process
        // SMTP server.
        var smtp = $"mailingEnabled=true&hostName={read.GetProperty("hostName")}&port={read.GetProperty("port")}";
        // Saves the values that were read, with the sender name changed to Saved.
        await fixture.ReadJsonAsync($"ui-api/emailSettings?{smtp}&fromMailAddress={read.GetProperty("fromMailAddress")}&fromMail=Saved", new { });

        // The test mail goes out with the settings in this query, so its sender is the address
        // given here, not the saved one.
        await fixture.ReadJsonAsync($"ui-api/emailSettings/sendTestMail?{smtp}&fromMailAddress=given@example.com&recipients=tester@example.com", new { });

        Assert.Equal("Saved", (await fixture.ReadJsonAsync("ui-api/emailSettings")).GetProperty("fromMail").GetString());
        var mail = (await fixture.WaitForMailsAsync("tester@example.com")).Single();
        Assert.Equal("CyveTor Server test email", mail.Subject);
        Assert.Equal("given@example.com", mail.FromAddress.Address);
    }

    private static object Report(string[] recipients, bool isDailySelected) => new
    {
        mailReportId = (string?)null, recipients, recipientIds = Array.Empty<int>(), isDailySelected, isWeeklySelected = false,
        isMonthlySelected = false, isAnnualSelected = false, emailReportType = 0, overtimeThreshold = 0
    };
}

/// <summary>
/// A mail server whose mail goes through the web mail relay (<see cref="WebMailRelay"/>), which hands it to the SMTP server.
/// </summary>
public sealed class RelayMailServer : MailServer
{
    /// <summary>
    /// Created in SettingsAsync during InitializeAsync, so it is null until then.
    /// </summary>
    private WebMailRelay? _relay;

    protected override Task<object> SettingsAsync()
    {
        // The relay forwards mail to the loopback SMTP server. The server's settings give only the
        // relay URL and the sender address, with no SMTP host or port.
        _relay = new WebMailRelay("127.0.0.1", Smtp.Configuration.Port);
        return Task.FromResult<object>(new { email = new { mailingUrl = _relay.Url, fromAddress = "cyvetor@example.com" } });
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        // Disposes the relay after the server that sends mail through it.
        await _relay!.DisposeAsync();
    }
}

public class AccountMailTests : IClassFixture<RelayMailServer>
{
    private readonly RelayMailServer _fixture;

    public AccountMailTests(RelayMailServer fixture)
    {
        _fixture = fixture;
        // xUnit builds a new test class instance for each test, so clearing here gives every test
        // an empty mailbox. Otherwise an earlier mail to the administrator would be counted by
        // WaitForMailsAsync.
        fixture.Smtp.ClearReceivedEmail();
    }

    [Fact]
    public async Task A_forgotten_password_is_replaced_through_the_link_of_the_reset_mail()
    {
        // The administrator's username is used as the mail address for the reset.
        await _fixture.ReadJsonAsync("ui-api/requests/RequestPasswordResetRequest", new { email = MultiMethodServer.Username });
        var secret = Secret((await _fixture.WaitForMailsAsync(MultiMethodServer.Username)).Single());

        // The secret works once: the first set succeeds, and reusing the same secret fails.
        var set = await _fixture.ReadJsonAsync("ui-api/requests/SetPasswordRequest", new { secret, password = "New-Secret-456", confirmPassword = "New-Secret-456" });
        var reused = await _fixture.ReadJsonAsync("ui-api/requests/SetPasswordRequest", new { secret, password = "Other-Secret-789", confirmPassword = "Other-Secret-789" });

        Assert.True(set.GetProperty("success").GetBoolean(), set.ToString());
        Assert.False(reused.GetProperty("success").GetBoolean());
        var signIn = await _fixture.ReadJsonAsync("ui-api/requests/SignInWithPasswordRequest", new { email = MultiMethodServer.Username, password = "New-Secret-456" });
        Assert.Equal(0, signIn.GetProperty("result").GetInt32());
    }

    [Fact]
    public async Task The_administrator_mails_a_users_password_reset_link()
    {
        var reset = await _fixture.ReadJsonAsync("ui-api/requests/ResetUserSignInMethodPasswordRequest", new { userId = 1 });

        await _fixture.ReadJsonAsync("ui-api/users/sendActivationMail?userId=1", new { });

        var mail = (await _fixture.WaitForMailsAsync(MultiMethodServer.Username)).Single();
        // The last path segment of the returned link, once unescaped, must equal the secret in the
        // activation mail.
        Assert.Equal(Uri.UnescapeDataString(reset.GetProperty("passwordLink").GetString()!.Split('/').Last()), Secret(mail));
    }

    private static string Secret(SmtpMessage mail)
    {
        // Takes the first mail part that mentions setPassword, captures the path after
        // /authentication/setPassword/ up to a quote, '<' or whitespace, and unescapes it. This
        // works on either a plain or an HTML body.
        var body = mail.MessageParts.Select(p => p.BodyData).First(b => b.Contains("setPassword"));
        return Uri.UnescapeDataString(Regex.Match(body, "/authentication/setPassword/([^\"<\\s]+)").Groups[1].Value);
    }
}
