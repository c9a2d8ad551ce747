/*
 * Lists alert kinds with explicit values from one, so default zero names none.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

public enum AlertType
{
    WorktimeLessThanExpected = 1,
    LateArrival = 2,
    EarlyLeave = 3,
    AbsentWorkdays = 4
}
