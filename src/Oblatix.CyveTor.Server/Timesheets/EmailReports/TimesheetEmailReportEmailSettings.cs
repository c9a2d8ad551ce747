namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// Who gets a timesheet email report, and the file format of its attachment (an <c>ExportType</c> name).
/// </summary>
public record TimesheetEmailReportEmailSettings(string[] Recipients, string AttachmentType);
