/*
 * Exposes saving one auto tag as an MCP server tool. The tool builds the shared mediator request
 * from the client request, sends it through the injected mediator, and maps the reply into the
 * client response. The tool holds no state of its own, and whatever handles that mediator request
 * does the saving.
 */
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveAutoTag;

[McpServerToolType]
public class SaveAutoTagServerMcpTool(IMcpMediator mcpMediator)
{
    /// <summary>
    /// The description text is what MCP clients read as the tool's instructions, so changes to it
    /// change how clients call the tool.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Saves one auto tag with its rules and leaves the rest untouched: the auto tag with the given 'id' is replaced, and one sent without an 'id' is added at the end. " +
        "Send the whole auto tag, because omitted fields are reset to their defaults. Missing ids and 'createdUtc' are generated and the saved auto tag is returned. " +
        "Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.")]
    public async Task<SaveAutoTagServerMcpResponse> SaveAutoTag(SaveAutoTagServerMcpRequest request, CancellationToken cancellationToken = default)
    {
        var mediatorReq = request.CreateMediatorRequest();
        // The caller's cancellation token is passed on so that a cancelled MCP call can stop the
        // mediator work.
        var mediatorRes = await mcpMediator.SendAsync(mediatorReq, cancellationToken);
        return SaveAutoTagServerMcpResponse.CreateFromMediatorResponse(mediatorRes);
    }
}
