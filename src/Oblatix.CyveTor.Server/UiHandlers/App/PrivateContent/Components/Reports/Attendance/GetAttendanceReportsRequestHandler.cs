using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

/// <summary>
/// Reads the computer usage and application activity, the approved leaves and the users and teams for the attendance
/// report of the team or users that the current user may view.
/// </summary>
public class GetAttendanceReportsRequestHandler(AttendanceService attendanceService, ReportTimelineActivityReader activityReader, LeaveService leaveService,
    AnalyticsService analyticsService, IUserDatabase userDatabase, TeamDatabase teamDatabase, RangeServiceProvider rangeServiceProvider, GlobalAppSettings appSettings)
    : IRequestHandler<GetAttendanceReportsRequest, GetAttendanceReportResponse>
{
    private static readonly string[] ActivityTimelineTypes = ["CyveTor/ComputerUsage", "CyveTor/Applications"];

    public async Task<GetAttendanceReportResponse> Handle(GetAttendanceReportsRequest request, CancellationToken cancellationToken)
    {
        var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
        var activities = await activityReader.GetAsync(ActivityTimelineTypes, request.TeamId, request.UserIds,
            request.From.RealDayStartTime(dayStartShift).Value, request.To.RealDayEndTime(dayStartShift).Value, cancellationToken).ConfigureAwait(false);
        // Also the users without activity, who are on leave or absent on each day.
        var userIds = (await analyticsService.GetTimelinesAsync(ActivityTimelineTypes, request.TeamId, request.UserIds, cancellationToken).ConfigureAwait(false))
            .Select(t => t.OwnerId).Distinct().ToArray();
        var users = await userDatabase.GetUsersAsync(cancellationToken, userIds).ConfigureAwait(false);
        var leaves = await leaveService.GetAsync(new LeaveQuery(userIds, request.From, request.To, true), cancellationToken).ConfigureAwait(false);
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return attendanceService.Create(request, users, teams, activities, leaves, rangeServiceProvider.Create(), dayStartShift);
    }
}
