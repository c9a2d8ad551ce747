using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// A leave type as the UI shows it: translated name, color and, for a built-in type, its special type.
/// </summary>
public record LeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable)
{
    public static LeaveTypeModel Create(LegacyLeaveType leaveType) =>
        new(leaveType.Id, leaveType.Name, leaveType.Color, leaveType.SpecialType, leaveType.IsEditable);
}
