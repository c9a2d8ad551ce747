/*
 * Exposes get teams as a non-destructive MCP tool with structured output. It turns the tool
 * arguments into a mediator request, sends that through the MCP mediator and maps the reply back
 * into the tool's response record.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The get teams MCP tool: the teams visible to the current user.
/// </summary>
[McpServerToolType]
public class GetTeamsServerMcpTool(IMcpMediator mcpMediator)
{
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description(GetTeamsMcpToolDescriptions.Tool)]
    public async Task<GetTeamsServerMcpResponse> GetTeams(GetTeamsServerMcpRequest request, CancellationToken cancellationToken = default)
    {
        var response = await mcpMediator.SendAsync(request.CreateMediatorRequest(), cancellationToken);
        return GetTeamsServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
