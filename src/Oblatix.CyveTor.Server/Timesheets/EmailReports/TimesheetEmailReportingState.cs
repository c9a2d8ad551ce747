using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// What a timesheet email report has sent: the scheduled time of the last report sent, and when it was sent.
/// </summary>
public record TimesheetEmailReportingState(string Id, DateTimeSeconds? LastReportScheduledUtcTime, DateTimeSeconds? LastReportSentUtcTime);
