namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

/// <summary>
/// An email report as the server works with it: the settings of <c>EmailReportSettings</c> with the recipient type
/// and report type parsed.
/// </summary>
public record EmailReport(
    string Id,
    EmailReportRecipientType? RecipientType,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsYearlySelected,
    string[] Recipients,
    int[]? RecipientIds,
    EmailReportType MailReportType,
    int OvertimeThreshold);
