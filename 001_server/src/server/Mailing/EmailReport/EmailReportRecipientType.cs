/*
 * Lists email report recipient kinds; Personal is the only member and the default.
 */
namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

public enum EmailReportRecipientType
{
    Personal
}
