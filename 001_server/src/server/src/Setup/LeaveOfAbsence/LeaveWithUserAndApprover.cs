/*
 * Pairs a leave record with its approver's optional ID and name.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveWithUserAndApprover(LeaveWithUser LeaveWithUser,  int? ApproverId,  string ApproverDisplayName);
