/*
 * Groups the localized titles and label texts for a single user's daily report mail into one
 * immutable value with no logic of its own.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

/// <summary>
/// The constructor binds these strings by position, so reordering parameters silently swaps texts
/// at positional call sites.
/// </summary>
public record PersonalReportMailTranslationsModel(
    string OvertimeTitle,
    string WeeklyTitle,
    string MonthlyTitle,
    string ThisRangeText,
    string PreviousRangeText,
    string LeaveTitle,
    string NoLeaveText,
    string NoCategoriesText,
    string Top3CategoriesTitle,
    string StartEndViolationTitle,
    string WorkTimeViolationTitle,
    string WorkStatusViolationTitle,
    string ActualWorkTimeText,
    string ExpectedWorkTimeText,
    string DifferenceText,
    string LateArrivalText,
    string EarlyLeaveText,
    string MissingDataTitle,
    string AtWorkTitle,
    string TotalHoursTitle
);
