/*
 * Lists mailing date ranges: fixed year to day periods, or Custom.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public enum MailingDateRangeType
{
    Year,
    Month,
    Week,
    Day,
    Custom
}
