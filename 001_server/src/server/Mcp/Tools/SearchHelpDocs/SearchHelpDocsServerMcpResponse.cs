/*
 * Maps help search results from the mediator into the records returned to MCP clients. It copies
 * the notes and each result's title, url and content.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

public record SearchHelpDocsServerMcpResponse(
    [Description("Result notes.")] string? Notes = null,
    [Description("Matching documentation sections, best match first.")] SearchHelpDocsServerMcpResult[]? Results = null)
{
    public static SearchHelpDocsServerMcpResponse CreateFromMediatorResponse(SearchHelpDocsForMcpResponse response)
    {
        return new SearchHelpDocsServerMcpResponse(
            response.Notes,
            response.Results?.Select(r => new SearchHelpDocsServerMcpResult(r.Title, r.Url, r.Content)).ToArray());
    }
}
