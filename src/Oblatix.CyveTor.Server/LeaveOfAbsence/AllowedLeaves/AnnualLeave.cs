namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave days a user is allowed in one year.
/// </summary>
public record AnnualLeave(int Id, int UserId, int Year, decimal Days);
