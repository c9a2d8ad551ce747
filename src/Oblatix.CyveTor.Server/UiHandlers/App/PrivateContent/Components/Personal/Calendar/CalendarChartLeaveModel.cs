using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// A leave in the calendar, with its work days and approval state.
/// </summary>
public record CalendarChartLeaveModel(int Id, int UserId, CalendarLeaveTypeModel? LeaveType, DateOnly From, DateOnly To,
    DayFractionTypeModel DayFractionType, int WorkDays, int? ApproverId, LeaveApprovalStatusModel ApprovalStatus, string Timestamp);
