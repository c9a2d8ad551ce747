/*
 * Exposes help documentation search as a non-destructive MCP server tool. An attribute ties the
 * tool to the 'helpDocs.enabled' setting. Like the save tools, it converts the client request into
 * the mediator request and awaits the mediator with the cancellation token. It then maps the notes
 * and results into the client response.
 */
using Oblatix.CyveTor.Shared.Mcp;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

[McpServerToolType]
[McpToolEnabledBy("helpDocs.enabled")]
public class SearchHelpDocsServerMcpTool(IMcpMediator mcpMediator)
{
    /// <summary>
    /// Destructive = false tells MCP clients that calling this tool makes no destructive changes.
    /// </summary>
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description("Searches the configured CyveTor help documentation and returns the best matching sections as markdown, " +
        "each with a link to the article. Use it to answer questions about how CyveTor works, how to use a feature or how to configure it. " +
        "The documentation is in English: search with English keywords and answer in the user's language. " +
        "Each search returns the 3 best matching sections; answer the user's question from them. Search once per question.")]
    public async Task<SearchHelpDocsServerMcpResponse> SearchHelpDocs(
        SearchHelpDocsServerMcpRequest request, CancellationToken cancellationToken = default)
    {
        var mediatorReq = request.CreateMediatorRequest();
        var mediatorRes = await mcpMediator.SendAsync(mediatorReq, cancellationToken);
        return SearchHelpDocsServerMcpResponse.CreateFromMediatorResponse(mediatorRes);
    }
}
