using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public static class ResourceRoleHelper
{
    /// <summary>
    /// The name of a role on a resource: the role's name, after the resource's name for a role on a team.
    /// </summary>
    public static string GetResourceRoleName(string? resourceName, int roleId, Translation translation)
    {
        var roleKey = ServerRole.Get(roleId).TranslationKey;
        var roleName = translation.Mapper.GetValueOrDefault($"administration.permissions.{roleKey}") ?? roleKey;
        return string.IsNullOrEmpty(resourceName) ? roleName : $"{resourceName}: {roleName}";
    }
}
