namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave of one type from one day to another (both included), with its approval state and who last decided
/// on it, with their notes. The timestamp is the stored concurrency timestamp (a formatted
/// <see cref="Oblatix.CyveTor.Shared.RandomSequence"/>).
/// </summary>
public record Leave(
    int Id,
    int UserId,
    int LeaveTypeId,
    DateOnly From,
    DateOnly To,
    DayFractionType DayFractionType,
    LeaveApprovalStatus ApprovalStatus,
    string Timestamp)
{
    public int? ApproverId { get; init; }

    public string? ApproverNotes { get; init; }
}
