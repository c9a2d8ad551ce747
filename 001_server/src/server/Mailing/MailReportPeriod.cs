/*
 * Lists mail report periods from annual down to daily, Annual being zero.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public enum MailReportPeriod
{
    Annual,
    Monthly,
    Weekly,
    Daily
}
