/*
 * Exposes an MCP tool that lists the user's auto tags, optionally narrowed by ids, an OData
 * filter, or both. Tool arguments arrive as a request record whose property descriptions become
 * the parameter docs clients see. The record converts itself into the shared mediator request, the
 * injected mediator resolves it, and the reply is mapped back into notes plus the matching auto
 * tag models.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTags;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAutoTags;

public record GetAutoTagsServerMcpRequest(
    [property: Description("Optional auto tag ids.")]
    string[]? AutoTagIds = null,
    [property: Description("OData $filter to apply to the auto tags; rules can't be filtered. Available fields: id, name, notes, isBillable, color, autoTagType, applyTo, applyToTheseAutoTags, isEnabled. Use case-insensitive filtering by default. Examples:\n" +
                           "- contains(tolower(name), 'marketing')\n" +
                           "- tolower(name) eq 'psy, marketing' and contains(tolower(notes), 'client a')\n" +
                           "- applyToTheseAutoTags/any(n: tolower(n) eq 'psy')")]
    string? Filter = null)
{
    /// <summary>
    /// Ids and filter pass through unchanged, so leaving both null asks for every auto tag; the
    /// third argument is always null from this tool.
    /// </summary>
    public GetAutoTagsForMcpRequest CreateMediatorRequest() => 
        new(AutoTagIds, Filter, null);
}

public record GetAutoTagsServerMcpResponse(
    [property: Description("Result notes.")]
    string? Notes = null,
    [property: Description("Matching auto tags.")]
    AutoTagModel[]? AutoTags = null)
{
    /// <summary>
    /// Notes and auto tags are forwarded as the mediator returns them, with no further filtering or
    /// reshaping here.
    /// </summary>
    public static GetAutoTagsServerMcpResponse CreateFromMediatorResponse(GetAutoTagsForMcpResponse response) => new(
        Notes: response.Notes,
        AutoTags: response.AutoTags);
}

[McpServerToolType]
public class GetAutoTagsServerMcpTool(
    IMcpMediator mcpMediator)
{
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description("Returns the user's auto tags with their rules, filtered by auto tag ids, by an OData filter, or both; with no filter, all of them. The 'id' is the key for the save and delete auto tag tools. Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.")]
    public async Task<GetAutoTagsServerMcpResponse> GetAutoTags(
        GetAutoTagsServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        var mediatorRequest = request.CreateMediatorRequest();
        var response = await mcpMediator.SendAsync(mediatorRequest, cancellationToken);
        return GetAutoTagsServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
