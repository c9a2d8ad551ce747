/*
 * Leave is excluded from daily and monthly reports and included for every other period.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public static class ReportMailLeaveHelper
{
    public static bool IncludeLeaveInReport(MailReportPeriod period) =>
        period is not (MailReportPeriod.Daily or MailReportPeriod.Monthly);
}
