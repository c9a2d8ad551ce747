/*
 * Exposes saving tag activities as a stateless MCP server tool. It builds the mediator request
 * from the client request and awaits the mediator with the cancellation token. It then wraps the
 * returned notes in the client response.
 */
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveTagActivities;

[McpServerToolType]
public class SaveTagActivitiesServerMcpTool(IMcpMediator mcpMediator)
{
    [McpServerTool(UseStructuredContent = true)]
    [Description("Saves tag activities.")]
    public async Task<SaveTagActivitiesServerMcpResponse> SaveTagActivities(SaveTagActivitiesServerMcpRequest request, CancellationToken cancellationToken = default)
    {
        var mediatorReq = request.CreateMediatorRequest();
        var mediatorRes = await mcpMediator.SendAsync(mediatorReq, cancellationToken);
        return SaveTagActivitiesServerMcpResponse.CreateFromMediatorResponse(mediatorRes);
    }
}
