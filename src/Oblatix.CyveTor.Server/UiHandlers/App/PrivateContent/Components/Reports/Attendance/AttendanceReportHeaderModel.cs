namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

/// <summary>
/// The days of the attendance report's range that it counts, by kind: work days, weekend days and work-free days.
/// </summary>
public record AttendanceReportHeaderModel(int WorkdayCount, int WeekendCount, int WorkFreeDayCount);
