using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// The work days of leave of one type in total.
/// </summary>
public record LeaveByTypeTotalWorkDays(LegacyLeaveType LeaveType, decimal TotalWorkDays);
