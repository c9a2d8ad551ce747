using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// A leave type on a day of the leave chart, with the users on that leave.
/// </summary>
public record PersonalLeaveChartLeaveTypeWithUsernames(LeaveChartLeaveTypeModel LeaveType, DayFractionTypeModel DayFractionType, string[] DisplayNames,
    int LeaveId);
