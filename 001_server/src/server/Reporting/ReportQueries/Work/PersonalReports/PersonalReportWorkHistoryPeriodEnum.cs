/*
 * Chooses a week or month period for the personal work history.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public enum PersonalReportWorkHistoryPeriodEnum
{
    Week,
    Month
}
