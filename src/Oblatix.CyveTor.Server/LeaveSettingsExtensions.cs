using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// The leave settings: whether leaves need an approval (<c>leave.approvalRequired</c>), whether annual leave allowances
/// are kept (<c>leave.annualLeaveAllowanceEnabled</c>) and whether users see the leaves of all other users in the
/// calendar (<c>leave.usersCanSeeOtherUsersLeaves</c>).
/// </summary>
public static class LeaveSettingsExtensions
{
    public static bool GetLeaveApprovalRequired(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("leave.approvalRequired") ?? false;

    public static bool GetAnnualLeaveAllowanceEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("leave.annualLeaveAllowanceEnabled") ?? false;

    public static bool GetUsersCanSeeOtherUsersLeaves(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("leave.usersCanSeeOtherUsersLeaves") ?? false;
}
