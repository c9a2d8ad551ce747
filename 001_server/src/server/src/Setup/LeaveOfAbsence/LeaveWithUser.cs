/*
 * Flattens a stored leave, its user and its leave type into one record. The caller supplies the
 * working-day count and allowed operations already computed.
 */
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveWithUser(
    int Id,
    LeaveUser User,
    LegacyLeaveType LeaveType,
    DateOnly From,
    DateOnly To,
    LeaveApprovalStatus? Approved,
    DayFractionType DayFractionType,
    string Timestamp,
    LeaveOperation[] AllowedOperations,
    decimal NoOfWorkingDays)
{
    public static LeaveWithUser Create(
        Leave leave,
        ServerUser user,
        LeaveType leaveType,
        decimal noOfWorkingDays,
        LeaveOperation[] allowedOperations,
        ITranslation translation)
    {
        return new LeaveWithUser(
            leave.Id, 
            LeaveUser.Create(user), 
            LegacyLeaveType.Create(leaveType, translation), 
            leave.From, 
            leave.To, 
            leave.ApprovalStatus, 
            leave.DayFractionType, 
            leave.Timestamp.ToString(), 
            allowedOperations, 
            noOfWorkingDays);
    }
}
