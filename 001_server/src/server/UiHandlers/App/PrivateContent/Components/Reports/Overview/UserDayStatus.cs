/*
 * Lists a user's day status, from present to overtime violation.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

public enum UserDayStatus
{
    Present,
    Absent,
    Away,
    Leave,
    LateArrival,
    EarlyLeave,
    OvertimeViolation
}
