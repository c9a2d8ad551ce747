/*
 * Result of the users query: Success fills only Users and Error fills only Notes, so exactly one
 * is set.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

public record GetUsersForMcpResponse(
    string? Notes = null,
    McpTableModel? Users = null
)
{
    public static GetUsersForMcpResponse Success(McpTableModel users) => new(Users: users);

    public static GetUsersForMcpResponse Error(string message) => new(Notes: message);
}
