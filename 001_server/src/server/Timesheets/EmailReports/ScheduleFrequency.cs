/*
 * Lists schedule frequencies for timesheet email reports, daily through yearly.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
    Yearly
}
