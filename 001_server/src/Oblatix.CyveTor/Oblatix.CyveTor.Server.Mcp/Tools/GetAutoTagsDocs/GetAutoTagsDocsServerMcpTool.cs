/*
 * Exposes a read-only MCP tool that returns markdown documentation of the auto tag settings JSON
 * format, which other tools' descriptions tell clients to fetch before building or changing auto
 * tags. The request takes no arguments. It becomes an empty mediator request, the injected
 * mediator answers it, and the notes and documentation are copied into the response.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTagsDocs;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAutoTagsDocs;

public record GetAutoTagsDocsServerMcpRequest
{
    public GetAutoTagsDocsForMcpRequest CreateMediatorRequest() => new();
}

public record GetAutoTagsDocsServerMcpResponse(
    [property: Description("Result notes.")]
        string? Notes = null,
    [property: Description("Markdown documentation describing the auto-tag settings JSON format.")]
        string? Documentation = null)
{
    /// <summary>
    /// Both fields stay null when the mediator response leaves them null, matching the record's
    /// defaults.
    /// </summary>
    public static GetAutoTagsDocsServerMcpResponse CreateFromMediatorResponse(GetAutoTagsDocsForMcpResponse response) => new(
        Notes: response.Notes,
        Documentation: response.Documentation);
}

[McpServerToolType]
public class GetAutoTagsDocsServerMcpTool(
    IMcpMediator mcpMediator)
{
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description("Returns markdown documentation describing the auto-tag settings JSON format. Call this before constructing auto-tag JSON for the import auto tag settings or save auto tag tools.")]
    public async Task<GetAutoTagsDocsServerMcpResponse> GetAutoTagsDocs(
        GetAutoTagsDocsServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        var mediatorRequest = request.CreateMediatorRequest();
        var response = await mcpMediator.SendAsync(mediatorRequest, cancellationToken);
        return GetAutoTagsDocsServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
