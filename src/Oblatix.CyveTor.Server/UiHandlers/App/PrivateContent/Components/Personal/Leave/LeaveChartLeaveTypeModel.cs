namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// A leave type in the leave chart.
/// </summary>
public record LeaveChartLeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable);
