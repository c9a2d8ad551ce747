using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// A timesheet email report of a user, as stored in the user's settings: its name, when it is sent, the timesheet and
/// the mail. Changing it sets <see cref="UpdatedUtcTime"/>, from which the first sending is scheduled.
/// </summary>
public record TimesheetEmailReportSettings(
    string Id,
    string Name,
    TimesheetEmailReportScheduleSettings Schedule,
    TimesheetEmailReportTimesheetSettings Timesheet,
    TimesheetEmailReportEmailSettings Email,
    DateTimeSeconds UpdatedUtcTime);
