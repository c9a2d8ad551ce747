using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// A day of the leave chart: what kind of day it is and the leaves on it.
/// </summary>
public record LeaveChartModelItem(DateOnly Date, DayWorkTypeInfoViewModel DayType, PersonalLeaveChartLeaveTypeWithUsernames[] LeaveTypes,
    LeaveApprovalStatusModel? ApprovalStatus);
