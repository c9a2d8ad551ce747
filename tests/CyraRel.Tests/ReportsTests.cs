/*
 * Checks the report, dashboard, analytics and export UI requests against one tracked day.
 * TrackedDayServer signs in through ReportsServer and then publishes three timelines before any
 * test runs: computer usage, applications and tags. xUnit shares that one instance across
 * ReportsTests through IClassFixture. Expected numbers follow from the published intervals. They
 * are in seconds for the dashboard and group details, and in hours for the untagged-time details.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyraRel.Tests;

/// <summary>
/// A server whose administrator's tracker published a Tuesday (10 March 2026): active 08:00-10:00 and idle until
/// 10:30, Word 08:00-09:30 and Mail until 10:00, tagged "Project X" 08:00-09:00. The administrator (user 1) is
/// expected to work 2 hours a day.
/// </summary>
public sealed class TrackedDayServer : ReportsServer
{
    /// <summary>
    /// User 1 is expected to work 2 hours a day, so Tuesday's 7200 active seconds count as reaching
    /// the expectation in the work history.
    /// </summary>
    public TrackedDayServer() : base(new JsonObject
    {
        ["workTime"] = new JsonObject
        {
            ["customWorkTime"] = new JsonArray(new JsonObject { ["ownerId"] = 1, ["expectedWorkHours"] = new JsonObject { ["enabled"] = true, ["hours"] = 2 } })
        }
    })
    {
    }

    public override async Task InitializeAsync()
    {
        // The base call signs in and puts the bearer token on Client, and the publishing calls
        // below need it, so it must come first.
        await base.InitializeAsync();
        // The 10:00-10:30 activity has isActive false, so the day's active time stays 08:00-10:00,
        // which is 7200 seconds.
        await PublishAsync("CyveTor/ComputerUsage", Group(1, "Computer"),
            Activity(1, 1, "2026-03-10T08:00", "2026-03-10T10:00"), Activity(2, 1, "2026-03-10T10:00", "2026-03-10T10:30", isActive: false));
        await PublishAsync("CyveTor/Applications", Group(1, "Word"), Group(2, "Mail"),
            Activity(1, 1, "2026-03-10T08:00", "2026-03-10T09:30"), Activity(2, 2, "2026-03-10T09:30", "2026-03-10T10:00"));
        // Only 08:00-09:00 is tagged, which leaves 3600 of the 7200 active seconds untagged.
        await PublishAsync("CyveTor/Tags", Group(1, "Project X"), Activity(1, 1, "2026-03-10T08:00", "2026-03-10T09:00"));
    }
}

public class ReportsTests(TrackedDayServer server) : IClassFixture<TrackedDayServer>
{
    [Fact]
    public async Task The_personal_dashboard_shows_the_days_active_and_untagged_time()
    {
        var dashboard = await server.RequestAsync("GetPersonalDayWorkSummaryDashboardRequest", new { date = "2026-03-10" });

        var today = dashboard.GetProperty("todayData");
        Assert.Equal(7200, today.GetProperty("activeTime").GetInt32());
        Assert.StartsWith("2026-03-10T08:00:00", today.GetProperty("startTime").GetString());
        // The day ends at 10:00 rather than 10:30 because the idle activity does not extend it.
        Assert.StartsWith("2026-03-10T10:00:00", today.GetProperty("endTime").GetString());
        // The untagged time is 7200 active seconds minus 3600 tagged seconds, which gives 3600.
        Assert.Equal(3600, dashboard.GetProperty("untaggedTimeData").GetProperty("untaggedTime").GetInt32());
        // Nothing was published in February, so the previous month's average is 0.
        Assert.Equal(0, dashboard.GetProperty("monthlyComparisonData").GetProperty("previousMonthAverageActiveTime").GetInt32());
    }

    [Fact]
    public async Task The_personal_dashboard_shows_the_weeks_work_history_against_the_expected_work_time()
    {
        // Asked for Wednesday 11 March, the history covers the seven days from 5 to 11 March and
        // ends on the requested date.
        var dashboard = await server.RequestAsync("GetPersonalDayWorkSummaryDashboardRequest", new { date = "2026-03-11" });

        var history = dashboard.GetProperty("workHistoryData");
        Assert.True(dashboard.GetProperty("settings").GetProperty("showWorkHistory").GetBoolean());
        Assert.Equal(0, history.GetProperty("period").GetInt32());
        var days = history.GetProperty("days").EnumerateArray()
            .Select(d => $"{d.GetProperty("date").GetString()} {d.GetProperty("type").GetInt32()} {d.GetProperty("workTime").GetInt32()}");
        // Thursday, Friday and Monday before the first activity (4), the weekend (5), Tuesday reached the expected
        // 2 hours (0), Wednesday did not (1).
        Assert.Equal(["2026-03-05 4 0", "2026-03-06 4 0", "2026-03-07 5 0", "2026-03-08 5 0", "2026-03-09 4 0", "2026-03-10 0 7200", "2026-03-11 1 0"], days);
    }

    [Fact]
    public async Task Attendance_counts_the_active_and_absent_work_days()
    {
        // March 2026 starts on a Sunday. Its 31 days hold 4 full weeks (20 weekdays) plus Monday
        // 30 and Tuesday 31, so there are 22 workdays. Only Tuesday 10 March has activity, so 1
        // day is active and 22 - 1 = 21 are absent.
        var report = await server.RequestAsync("GetAttendanceReportsRequest",
            new { from = "2026-03-01", to = "2026-03-31", daysOfWeek = "", hoursOfDay = "" });

        // The administrator is the only user in the report.
        var admin = Assert.Single(report.GetProperty("items").EnumerateArray());
        Assert.Equal(1, admin.GetProperty("activeWorkdayCount").GetInt32());
        Assert.Equal(21, admin.GetProperty("absentWorkdayCount").GetInt32());
        Assert.Equal(22, report.GetProperty("header").GetProperty("workdayCount").GetInt32());
    }

    [Fact]
    public async Task Application_details_list_the_applications_activities_within_the_hours()
    {
        // Word ran from 08:00 to 09:30, and the hour filter 9-17 keeps only 09:00-09:30, which is
        // 1800 seconds in a single row.
        var details = await server.RequestAsync("GetSingleGroupDetailsRequest", new
        {
            type = 1, groupKeys = "Word", from = "2026-03-10", to = "2026-03-10", userIds = Array.Empty<string>(), page = 0, pageSize = 10,
            daysOfWeek = "", hoursOfDay = "9-17"
        });

        var row = Assert.Single(details.GetProperty("rows").EnumerateArray());
        // laptop is the value that ReportsServer's client sends in the CyveTor-Env-EnvironmentId
        // header.
        Assert.Equal("laptop", row.GetProperty("clientName").GetString());
        Assert.Equal(1800, row.GetProperty("duration").GetInt32());
    }

    [Fact]
    public async Task Untagged_time_details_list_the_days_with_untagged_active_time()
    {
        // Of the range 9-11 March, only 10 March has activity, so one row comes back.
        var details = await server.RequestAsync("GetUntaggedTimeReportDetailsRequest",
            new { from = "2026-03-09", to = "2026-03-11", userIds = Array.Empty<string>(), daysOfWeek = "", untaggedDays = 1 });

        var day = Assert.Single(details.GetProperty("rows").EnumerateArray());
        Assert.Equal("2026-03-10", day.GetProperty("date").GetString());
        // This report counts hours: 2.0 active hours that day, of which 1.0 stays untagged after
        // the hour tagged Project X.
        Assert.Equal(2.0, day.GetProperty("dayDuration").GetDouble());
        Assert.Equal(1.0, details.GetProperty("totalUntaggedTime").GetDouble());
    }

    [Fact]
    public async Task Analytics_give_colored_icons_and_the_servers_address()
    {
        // %23 is the URL encoding of #, so the color parameter reads #FF0000.
        var icon = await server.Client.GetByteArrayAsync("ui-api/analytics/image?groupType=0&displayKey=Word&small=false&color=%23FF0000");
        // Bytes 1 to 3 of the PNG file signature spell PNG.
        Assert.Equal("PNG"u8.ToArray(), icon[1..4]);
        // The IHDR width is a big-endian 4-byte value that ends at byte 19. For widths under 256
        // that byte alone is the width, so the non-small icon is 32 pixels wide.
        Assert.Equal(32, icon[19]);

        var addresses = await server.Client.GetFromJsonAsync<string[]>("ui-api/analytics/nodata");
        // The nodata endpoint answers with a list that holds only the address the test reaches the
        // server on.
        Assert.Equal([server.Server.Client.BaseAddress!.ToString()], addresses);
    }

    [Fact]
    public async Task A_table_exports_to_csv_excel_and_the_clipboard()
    {
        // The first row is the header, and the name that contains a comma tests quoting.
        var table = new { table = new object[][] { ["User", "Hours"], ["Doe, Jane", 2.5] } };

        var csv = await (await server.Client.PostAsJsonAsync("ui-api/export/toCsv", table)).Content.ReadAsStringAsync();
        // The field holding a comma comes back quoted. A leading byte order mark is trimmed and
        // line endings are normalized, so the comparison depends only on the cells.
        Assert.Equal("User,Hours\r\n\"Doe, Jane\",2.5\r\n".ReplaceLineEndings(), csv.TrimStart('\uFEFF').ReplaceLineEndings());

        var clipboard = await (await server.Client.PostAsJsonAsync("ui-api/export/toClipboard", table)).Content.ReadFromJsonAsync<string>();
        // The clipboard text separates cells with a tab.
        Assert.Contains("Doe, Jane\t2.5", clipboard);

        var xlsx = await (await server.Client.PostAsJsonAsync("ui-api/export/toExcel", table)).Content.ReadAsStreamAsync();
        // An xlsx file is a zip archive, so the first worksheet's XML is read straight from its
        // entry.
        using var workbook = new ZipArchive(xlsx);
        var sheet = await new StreamReader(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEndAsync();
        // The name is stored as an inline string that keeps its spaces, and the number is stored
        // as a numeric value.
        Assert.Contains("<t xml:space=\"preserve\">Doe, Jane</t>", sheet);
        Assert.Contains("<v>2.5</v>", sheet);
    }
}
