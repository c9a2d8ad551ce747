namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// A user's status as MCP tools show it (<see cref="Users.UserActiveStatus"/>).
/// </summary>
public enum UserStatusModel
{
    Active,
    Inactive,
    MustChangePassword,
    Archived,
    Disabled
}
