/*
 * Lists leave actions, including a separate approval flow for deletion requests.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public enum LeaveOperation
{
    Create,
    View,
    Update,
    Delete,
    Approve,
    Deny,
    RequestDelete,
    CancelDelete,
    ApproveDelete,
    DenyDelete
}
