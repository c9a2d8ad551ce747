namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// A timesheet mail to send: the report's name, its timesheet and its mail.
/// </summary>
public record TimesheetEmail(string Name, TimesheetParameters Timesheet, TimesheetEmailReportEmail Email);
