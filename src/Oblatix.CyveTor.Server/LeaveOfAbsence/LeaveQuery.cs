namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Which leaves to read: those of the users that overlap From..To (both included), where asked only the approved ones
/// (approved or not needing an approval).
/// </summary>
public record LeaveQuery(int[] UserIds, DateOnly From, DateOnly To, bool ApprovedOnly);
