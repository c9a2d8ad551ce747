namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// Numbers are explicit and equal those of LeaveApprovalStatus.
/// </summary>
public enum LeaveApprovalStatusModel
{
    Approved = 0,
    NotRequired = 1,
    Pending = 2,

    /// <summary>
    /// Deletion request state, valid only while <see cref="LeaveManagement.IsDeleted"/> is <c>false</c>.
    /// </summary>
    DeleteRequested = 3
}
