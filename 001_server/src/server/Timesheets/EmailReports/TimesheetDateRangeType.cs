/*
 * Lists timesheet date ranges: current periods, previous periods, and rolling past 7 to 60 days.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public enum TimesheetDateRangeType
{
    Day,
    Yesterday,
    ThisWeek,
    ThisHalfMonth,
    ThisMonth,
    ThisYear,
    PreviousWeek,
    PreviousHalfMonth,
    PreviousMonth,
    PreviousYear,
    Past7Days,
    Past14Days,
    Past28Days,
    Past60Days
}
