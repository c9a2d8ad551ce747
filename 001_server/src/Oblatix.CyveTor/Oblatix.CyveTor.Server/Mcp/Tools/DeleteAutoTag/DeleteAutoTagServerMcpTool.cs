/*
 * Exposes auto tag deletion as a tool. The request is turned into a mediator request and sent
 * through the injected IMcpMediator. The mediator's answer is then wrapped into the tool response.
 */
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.DeleteAutoTag;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.DeleteAutoTag;

[McpServerToolType]
public class DeleteAutoTagServerMcpTool
{
    private readonly IMcpMediator _mcpMediator;

    public DeleteAutoTagServerMcpTool(IMcpMediator mcpMediator)
    {
        _mcpMediator = mcpMediator;
    }

    [McpServerTool(UseStructuredContent = true)]
    [Description("Deletes one auto tag with its rules and leaves the rest untouched. Other auto tags that apply to its name drop the name, unless another auto tag keeps the name.")]
    public async Task<DeleteAutoTagServerMcpResponse> DeleteAutoTag(
        DeleteAutoTagServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        var mediatorRequest = request.CreateMediatorRequest();
        // The cancellation token is handed to the mediator, so cancelling the tool call reaches
        // the mediator work.
        var mediatorResponse = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);
        return DeleteAutoTagServerMcpResponse.CreateFromMediatorResponse(mediatorResponse);
    }
}
