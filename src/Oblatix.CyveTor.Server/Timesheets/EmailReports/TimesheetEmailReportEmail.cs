using Oblatix.CyveTor.Shared.DataExport;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// Who gets a timesheet mail, and the file format of the timesheet attached.
/// </summary>
public record TimesheetEmailReportEmail(string[] Recipients, ExportType AttachmentType);
