using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// A user's annual leave allowance of a year, the days taken and the days left.
/// </summary>
public record YearAnnualLeaveRemaining(int UserId, int Year, decimal AllowedDays, decimal UsedDays, decimal RemainingDays)
{
    public static YearAnnualLeaveRemaining Create(AnnualLeaveRemaining remaining) =>
        new(remaining.UserId, remaining.ToYear, remaining.AllowedDays, remaining.UsedDays, remaining.RemainingDays);

    /// <summary>
    /// The year of a user without allowance or annual leave.
    /// </summary>
    public static YearAnnualLeaveRemaining CreateEmpty(int userId, int year) => new(userId, year, 0, 0, 0);
}
