using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The teams table and, for <c>user/*</c> fields, the users table its <c>memberRefs</c> refer to; or error notes.
/// </summary>
public record GetTeamsForMcpResponse(string? Notes = null, McpTableModel? Teams = null, McpTableModel? Users = null)
{
    public static GetTeamsForMcpResponse Success(McpTableModel teams, McpTableModel? users) => new(Teams: teams, Users: users);

    public static GetTeamsForMcpResponse Error(string message) => new(Notes: message);
}
