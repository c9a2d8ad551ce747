namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// When a timesheet email report is sent, in the server's time zone: daily, weekly (on <see cref="DayOfWeek"/>),
/// monthly (on <see cref="DayOfMonth"/>, the month's last day where it has fewer) or yearly (on that day of
/// <see cref="Month"/>), at <see cref="TimeOfDay"/>. <see cref="Frequency"/> names a <see cref="ScheduleFrequency"/>.
/// </summary>
public record TimesheetEmailReportScheduleSettings(string Frequency, TimeOnly TimeOfDay, DayOfWeek? DayOfWeek, int? DayOfMonth, int? Month);
