namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

/// <summary>
/// A leave type in the leave chart's legend, with its days of leave in all and on work days, weekends and work-free
/// days.
/// </summary>
public record LeaveChartHeaderItem(LeaveChartLeaveTypeModel LeaveType, int TotalDays, int WorkDays, int WeekendDays, int WorkFreeDays);
