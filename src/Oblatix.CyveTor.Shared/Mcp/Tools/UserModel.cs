using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// A user as the users tables of MCP tools show it; <see cref="Id"/> is the opaque MCP user id.
/// </summary>
public record UserModel(
    string Id,
    string? Username,
    string Name,
    string DisplayName,
    string? Email,
    UserStatusModel Status,
    int? PrimaryTeamId)
{
    public static UserModel Create(ServerUser user) => new(
        user.GetMcpUserId(),
        user.GetSingleMethodUsername(),
        user.Name,
        user.DisplayName,
        user.Email,
        user.ActiveStatus.ToUserStatusModel(),
        user.PrimaryTeamId);
}
