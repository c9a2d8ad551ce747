/*
 * Input of the help-docs search MCP tool, whose Description text is shown to clients;
 * CreateMediatorRequest copies the query into the shared mediator request type.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

public record SearchHelpDocsServerMcpRequest(
    [property: Description("Search terms, for example 'autotag rules' or 'timesheet export'. Prefer a few specific keywords over a full sentence.")]
    string Query)
{
    public SearchHelpDocsForMcpRequest CreateMediatorRequest()
    {
        return new SearchHelpDocsForMcpRequest(Query);
    }
}
