/*
 * Lists comparison outcomes as smaller, equal or bigger, Smaller being zero.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public enum ComparisonResult
{
    Smaller,
    Equal,
    Bigger
}
