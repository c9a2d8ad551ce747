namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// A user who has a role on a resource.
/// </summary>
public record ServerRoleMember(int MemberId, ResourceRoleKey ResourceRoleKey);
