using System.Globalization;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

/// <summary>
/// Counts attendance over the counted days of a range, by user or, grouped by team, summed over each team's users: the
/// work days with activity, the work days without activity on leave and absent, and the days off with activity. A day
/// is active where the user has activity in the counted hours; activity belongs to the day it falls in with the day
/// start shift.
/// </summary>
public class AttendanceService
{
    public GetAttendanceReportResponse Create(GetAttendanceReportsRequest request, ServerUser[] users, Team[] teams, ReportActivity[] activities,
        LeaveOfAbsence.Leave[] leaves, RangeService rangeService, DayStartShift dayStartShift)
    {
        var filter = ReportTimeFilter.Parse(request.DaysOfWeek, request.HoursOfDay);
        var days = rangeService.GetAllDays(request.From, request.To).Where(filter.IncludesDay).ToArray();
        var workDays = days.Where(d => rangeService.GetDayType(d).Type == DayWorkType.WorkDay).ToArray();
        var activeDays = activities
            .SelectMany(a => filter.Apply(a.Start, a.End).Select(part => (a.Timeline.OwnerId, Day: part.Start.AsStartDateOnly(dayStartShift))))
            .ToLookup(a => a.OwnerId, a => a.Day);
        var leaveDays = leaves.SelectMany(l => rangeService.GetAllDays(l.From, l.To).Select(day => (l.UserId, day))).ToLookup(l => l.UserId, l => l.day);

        AttendanceReportItemModel Count(string groupId, string groupName, IEnumerable<int> userIds)
        {
            var counts = userIds.Select(userId =>
            {
                var (active, leave) = (activeDays[userId].ToHashSet(), leaveDays[userId].ToHashSet());
                return (Active: workDays.Count(active.Contains), Leave: workDays.Count(d => !active.Contains(d) && leave.Contains(d)),
                    Absent: workDays.Count(d => !active.Contains(d) && !leave.Contains(d)),
                    ActiveDaysOff: days.Except(workDays).Count(active.Contains), Total: workDays.Length);
            }).ToArray();
            return new AttendanceReportItemModel(groupId, groupName, counts.Sum(c => c.Active), counts.Sum(c => c.Absent),
                counts.Sum(c => c.ActiveDaysOff), counts.Sum(c => c.Leave), counts.Sum(c => c.Total));
        }

        var userIds = users.Select(u => u.UserId).ToHashSet();
        var items = request.GroupBy == (int)GroupByProductivityCategoriesData.Team
            ? teams.Where(t => t.Members.Any(m => userIds.Contains(m.UserId)))
                .Select(t => Count(t.TeamId.ToString(CultureInfo.InvariantCulture), t.Name,
                    t.Members.Select(m => m.UserId).Where(userIds.Contains).Distinct()))
            : users.Select(u => Count(u.UserId.ToString(CultureInfo.InvariantCulture), u.DisplayName, [u.UserId]));
        return new GetAttendanceReportResponse(items.OrderBy(i => i.GroupName, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            new AttendanceReportHeaderModel(workDays.Length, days.Count(d => rangeService.GetDayType(d).Type == DayWorkType.Weekend),
                days.Count(d => rangeService.GetDayType(d).Type == DayWorkType.WorkFreeDay)));
    }
}
