using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// Converts the leave values to the models the UI gets.
/// </summary>
public static class LeaveModelExtensions
{
    public static LeaveApprovalStatusModel ToLeaveApprovalStatusModel(this LeaveApprovalStatus status) => (LeaveApprovalStatusModel)status;

    public static DayFractionTypeModel ToDayFractionTypeModel(this DayFractionType dayFractionType) => (DayFractionTypeModel)dayFractionType;
}
