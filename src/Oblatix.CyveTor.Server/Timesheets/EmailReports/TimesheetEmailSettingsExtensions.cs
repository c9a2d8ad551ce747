/*
 * Gives typed access to two settings entries. Report definitions and the per-report sending state
 * are read from a settings snapshot, and a missing entry reads as null. Only the state is written
 * back, through a settings writer.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// Reads and writes a user's timesheet email reports (<c>emailTimesheet.reports</c>) and what each has sent
/// (<c>emailTimesheet.state</c>).
/// </summary>
public static class TimesheetEmailSettingsExtensions
{
    private const string ReportsKey = "emailTimesheet.reports";
    private const string StateKey = "emailTimesheet.state";

    public static TimesheetEmailReportSettings[]? GetEmailTimesheetReports(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TimesheetEmailReportSettings[]?>(ReportsKey);

    public static TimesheetEmailReportingState[]? GetEmailTimesheetReportingState(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TimesheetEmailReportingState[]?>(StateKey);

    /// <summary>
    /// Writes the whole state array under its key.
    /// </summary>
    public static void SetEmailTimesheetReportingState(this IGlobalAppSettingsWriter writer, TimesheetEmailReportingState[] states) =>
        writer.Update(StateKey, states);
}
