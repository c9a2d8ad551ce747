/*
 * Holds one role error code as a string constant.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public static class ServerRoleErrorCodes
{
    public const string OwnAdministratorRole = "ownAdministratorRole";
}
