using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public static class ServerRoleSettingsExtensions
{
    /// <summary>
    /// The server role every user has (setting <c>permissions.defaultServerRoleId</c>; regular user by default).
    /// </summary>
    public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<int?>("permissions.defaultServerRoleId") ?? ServerRole.RegularUser.ServerRoleId;
}
