using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// Reads and writes the server-role settings.
/// </summary>
public static class ServerRoleSettingsExtensions
{
    private const string DefaultServerRoleIdKey = "permissions.defaultServerRoleId";

    /// <summary>
    /// The server role every user has (setting <c>permissions.defaultServerRoleId</c>; regular user by default).
    /// </summary>
    public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<int?>(DefaultServerRoleIdKey) ?? ServerRole.RegularUser.ServerRoleId;

    public static void SetPermissionsDefaultServerRoleId(this IGlobalAppSettingsWriter writer, int serverRoleId) =>
        writer.Update(DefaultServerRoleIdKey, serverRoleId);
}
