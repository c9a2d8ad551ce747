/*
 * Classifies a work history entry by expected worktime result, leave, or missing status.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public enum PersonalReportWorkHistoryType
{
    ExpectedWorktimeAchieved,
    ExpectedWorktimeNotAchieved,
    Unknown,
    Leave,
    NotInsideFirstActiveTime,
    NoStatus
}
