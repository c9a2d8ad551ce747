/*
 * Lists email report kinds: summary, presence violations and overtime violations.
 */
namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

public enum EmailReportType
{
    Summary,
    RequiredPresenceViolations,
    OvertimeViolations
}
