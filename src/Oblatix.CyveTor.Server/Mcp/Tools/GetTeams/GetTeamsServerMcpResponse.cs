/*
 * Carries the get teams tool's result to the MCP client. Notes, teams and users are copied
 * one-to-one from the mediator response, and the property descriptions come from the tool's
 * description constants.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The result of the get teams tool.
/// </summary>
public record GetTeamsServerMcpResponse(
    [property: Description(GetTeamsMcpToolDescriptions.ResponseNotes)] string? Notes = null,
    [property: Description(GetTeamsMcpToolDescriptions.ResponseTeams)] McpTableModel? Teams = null,
    [property: Description(GetTeamsMcpToolDescriptions.ResponseUsers)] McpTableModel? Users = null)
{
    public static GetTeamsServerMcpResponse CreateFromMediatorResponse(GetTeamsForMcpResponse response) =>
        new(response.Notes, response.Teams, response.Users);
}
