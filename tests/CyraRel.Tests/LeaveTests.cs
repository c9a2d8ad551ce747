/*
 * Checks leave handling against a server whose leave data is written before it starts.
 * LeaveServer's SeedAsync creates two leave types, three leaves of user 1 and an annual allowance,
 * and LeaveTests sends UI requests that approve a pending leave, approve a delete request, read
 * the legend and the annual summary, and build an attendance report. All tests share one
 * LeaveServer through the class fixture, so each test finds its leave by its start date in the
 * calendar chart rather than by a fixed id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace CyraRel.Tests;

/// <summary>
/// A server with annual leave allowances whose administrator (user 1) has 20 days of annual leave in 2026, asked for
/// annual leave on 16-18 March, asked to delete an approved sick leave of 1-2 June and is on sick leave on 6-10 April.
/// No request creates leaves, so they are written into the data folder before the start.
/// </summary>
public sealed class LeaveServer() : ReportsServer(new JsonObject { ["leave"] = new JsonObject { ["annualLeaveAllowanceEnabled"] = true } }, SeedAsync)
{
    // Given the data folder, it starts the program's services on that folder and writes the
    // documents directly. The three Configure calls come before any CreateAsync on those
    // databases.
    private static async Task SeedAsync(string dataDir)
    {
        await using var services = await ProgramServices.StartAsync(dataDir);
        ((IDocumentDatabase)services.Get<LeaveTypeDatabase>()).Configure();
        ((IDocumentDatabase)services.Get<LeaveDatabase>()).Configure();
        ((IDocumentDatabase)services.Get<AnnualLeaveDatabase>()).Configure();
        var documents = services.Get<DocumentDatabase>();
        // Types are created with id 0, and the leaves below use the Id of the created type that
        // CreateAsync returns.
        var annual = await documents.CreateAsync(new LeaveType(0, "Annual leave", null, "#4CAF50", SpecialLeaveType.AnnualLeave), CancellationToken.None);
        var sick = await documents.CreateAsync(new LeaveType(0, "Sick leave", null, "#F44336", null), CancellationToken.None);
        // 16-18 March 2026 is Monday to Wednesday: three full workdays. These are the 3 days the
        // legend test looks for and the 3 it expects taken from the allowance of 20.
        await documents.CreateAsync(new Leave(0, 1, annual.Id, new(2026, 3, 16), new(2026, 3, 18), DayFractionType.FullDay, LeaveApprovalStatus.Pending, null!),
            CancellationToken.None);
        // Its status, DeleteRequested, is what SetLeaveDeleteApprovalRequest approves in the
        // deletion test.
        await documents.CreateAsync(new Leave(0, 1, sick.Id, new(2026, 6, 1), new(2026, 6, 2), DayFractionType.FullDay, LeaveApprovalStatus.DeleteRequested, null!),
            CancellationToken.None);
        // 6-10 April 2026 is Monday to Friday, so the attendance test expects 5 leave workdays.
        await documents.CreateAsync(new Leave(0, 1, sick.Id, new(2026, 4, 6), new(2026, 4, 10), DayFractionType.FullDay, LeaveApprovalStatus.Approved, null!),
            CancellationToken.None);
        await documents.CreateAsync(new AnnualLeave(0, 1, 2026, 20), CancellationToken.None);
    }
}

public class LeaveTests(LeaveServer server) : IClassFixture<LeaveServer>
{
    [Fact]
    public async Task A_leave_request_is_approved_with_its_current_timestamp_only()
    {
        var leave = await GetLeaveAsync("2026-03-16");
        Assert.Equal((int)LeaveApprovalStatus.Pending, leave.GetProperty("approvalStatus").GetInt32());

        // A timestamp that is not the leave's current one gives success false. The approval then
        // succeeds with the timestamp just read from the calendar chart.
        var stale = await server.RequestAsync("SetLeaveApprovalRequest", new { id = leave.GetProperty("id").GetInt32(), isApproved = true, timestamp = "0a0a0a0a0a0a0a0a" });
        Assert.False(stale.GetProperty("success").GetBoolean());
        var approved = await server.RequestAsync("SetLeaveApprovalRequest",
            new { id = leave.GetProperty("id").GetInt32(), isApproved = true, timestamp = leave.GetProperty("timestamp").GetString() });
        Assert.True(approved.GetProperty("success").GetBoolean());

        Assert.Equal((int)LeaveApprovalStatus.Approved, (await GetLeaveAsync("2026-03-16")).GetProperty("approvalStatus").GetInt32());
    }

    [Fact]
    public async Task An_approved_request_to_delete_a_leave_removes_it()
    {
        var leave = await GetLeaveAsync("2026-06-01");

        var deleted = await server.RequestAsync("SetLeaveDeleteApprovalRequest",
            new { id = leave.GetProperty("id").GetInt32(), isDeleteApproved = true, timestamp = leave.GetProperty("timestamp").GetString() });

        Assert.True(deleted.GetProperty("success").GetBoolean());
        // The leave no longer appears among the leaves of March to June.
        Assert.DoesNotContain(await GetLeavesAsync(), l => l.GetProperty("from").GetString() == "2026-06-01");
    }

    [Fact]
    public async Task The_legend_and_the_annual_summary_count_annual_leave_against_the_allowance()
    {
        var legend = await server.RequestAsync("GetPersonalLeaveLegendRequest", new { year = 2026 });
        var summary = await server.RequestAsync("GetAnnualLeaveSummaryRequest", new { year = 2026 });

        Assert.Contains(legend.GetProperty("leaveTypes").EnumerateArray(), t => t.GetProperty("days").GetDecimal() == 3);
        // 2026 has 365 days: 52 weeks and one Thursday, 1 January. That makes 52 Saturdays and 52
        // Sundays, 104 in all.
        Assert.Equal(104, legend.GetProperty("weekendsCount").GetInt32());
        var admin = Assert.Single(summary.GetProperty("items").EnumerateArray());
        foreach (var remaining in new[] { legend.GetProperty("annualLeaveRemaining"), admin.GetProperty("annualLeaveRemaining") })
        {
            Assert.Equal(20, remaining.GetProperty("allowedDays").GetDecimal());
            // 17 is 20 minus the 3 days of annual leave of 16-18 March. The April sick leave is
            // not counted against the allowance, or this would be 12.
            Assert.Equal(17, remaining.GetProperty("remainingDays").GetDecimal());
        }
    }

    [Fact]
    public async Task Attendance_counts_the_leave_days_of_a_user_without_activity()
    {
        // The timeline has a group but no activity. It makes user 1 one of the owners that
        // GetAttendanceReportsRequestHandler reads through GetTimelinesAsync, so the user appears
        // in the report without any activity.
        await server.PublishAsync("CyveTor/ComputerUsage", ReportsServer.Group(1, "Computer"));

        var report = await server.RequestAsync("GetAttendanceReportsRequest", new { from = "2026-04-06", to = "2026-04-10", daysOfWeek = "", hoursOfDay = "" });

        var admin = Assert.Single(report.GetProperty("items").EnumerateArray());
        // Each of the five days from Monday 6 to Friday 10 April is a leave workday, and none of
        // them counts as absent.
        Assert.Equal(5, admin.GetProperty("leaveWorkdaysCount").GetInt32());
        Assert.Equal(0, admin.GetProperty("absentWorkdayCount").GetInt32());
    }

    /// <summary>
    /// March to June covers every seeded leave.
    /// </summary>
    private async Task<JsonElement[]> GetLeavesAsync() =>
        (await server.RequestAsync("GetCalendarChartRequest", new { from = "2026-03-01", to = "2026-06-30" })).GetProperty("leaves").EnumerateArray().ToArray();

    /// <summary>
    /// Single fails when no leave, or more than one, starts on that date.
    /// </summary>
    private async Task<JsonElement> GetLeaveAsync(string from) => (await GetLeavesAsync()).Single(l => l.GetProperty("from").GetString() == from);
}
