namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// A user's annual leave allowance over the years FromYear..ToYear, the work days of annual leave taken in them and
/// what remains.
/// </summary>
public record AnnualLeaveRemaining(int UserId, int FromYear, int ToYear, decimal AllowedDays, decimal UsedDays)
{
    public decimal RemainingDays => AllowedDays - UsedDays;
}
