namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// The leave chart: the legend of leave types and the days with leave.
/// </summary>
public record GetPersonalLeaveChartResponse(LeaveChartHeaderItem[] Legend, LeaveChartModelItem[] Items);
