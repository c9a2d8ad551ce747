namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// Days of annual leave of a user that are not stored as a leave (yet), such as a leave being entered.
/// </summary>
public record UserLeaveInterval(int UserId, DateOnly From, DateOnly To, DayFractionType DayFractionType);
