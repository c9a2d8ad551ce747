/*
 * Lists attendance filters; unlike AttendanceStatus, its third member is Leave, not NoData.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public enum AttendanceFilter
{
    Active,
    Absent,
    Leave,
}
