namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// The work days of leave of one type.
/// </summary>
public record LeaveDaysModel(LeaveTypeModel LeaveType, decimal Days)
{
    public static LeaveDaysModel Create(LeaveByTypeTotalWorkDays leave) => new(LeaveTypeModel.Create(leave.LeaveType), leave.TotalWorkDays);
}
