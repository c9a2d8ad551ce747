/*
 * Holds the eight link targets for the daily personal report mail in one immutable positional
 * record, without validation.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportMailUrlsModel(
    string LeaveUrl,
    string StartEndUrl,
    string OvertimeUrl,
    string WorkplacesUrl,
    string ProductivityUrl,
    string ActiveTimeUrl,
    string CategoriesUrl,
    string TotalHoursUrl
);
