/*
 * Chooses whether analytics sums are grouped by day or by month.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public enum SumBy
{
    Day,
    Month
}
