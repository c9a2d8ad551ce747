/*
 * Lists a user's attendance status: active, absent, or no data.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public enum AttendanceStatus
{
    Active,
    Absent,
    NoData,
}
