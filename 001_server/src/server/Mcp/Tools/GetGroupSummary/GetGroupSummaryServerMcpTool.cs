/*
 * Exposes the group summary query as an MCP tool method. Each call resolves the requested user
 * scope into a user filter, then builds the mediator request from the input and that filter. It
 * sends the request through the injected mediator and converts the reply into the tool's response
 * record. The steps must run in this order, because the mediator request needs the resolved
 * filter.
 */
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;
using Oblatix.CyveTor.Shared.Timelines;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroupSummary;

/// <summary>
/// The McpServerToolType attribute lets the MCP server library find this class and register its
/// tool methods.
/// </summary>
[McpServerToolType]
public class GetGroupSummaryServerMcpTool
{
    private readonly IMcpMediator _mcpMediator;
    private readonly McpUserIdResolver _userIdResolver;

    public GetGroupSummaryServerMcpTool(
        IMcpMediator mcpMediator,
        McpUserIdResolver userIdResolver)
    {
        _mcpMediator = mcpMediator;
        _userIdResolver = userIdResolver;
    }

    /// <summary>
    /// With UseStructuredContent set, the response record is returned as structured content. The
    /// Description text is what the MCP client reads when it chooses this tool.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Returns group summary for current user - total duration for each group/tag combination, ordered by duration descending." +
                 "Useful for getting top used applications, documents, web sites or tag combinations. " +
                 "It does not work on computer usage. Use get combined activity summary tool for computer usage. " +
                 "Optionally groups results into time buckets (year, month, week, day). " +
                 "Before using this tool it is suggested to use get timeline and summary types tool. " +
                 "If possible, use this tool for summaries for performance reasons. Use filters to further optimize query performance. " +
                 "Use other tools to get a list of timeline or group keys.")]
    public async Task<GetGroupSummaryServerMcpResponse> GetGroupSummary(
        GetGroupSummaryServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        // This step is awaited before anything else, because its filter is an argument to
        // CreateMediatorRequest.
        var userFilter = await request.UserScope.CreateUserFilterAsync(
            request.UserIds,
            _userIdResolver,
            cancellationToken);

        var mediatorRequest = request.CreateMediatorRequest(userFilter);

        // The cancellation token is passed on, so a cancelled tool call also reaches the
        // mediator's handling of the query.
        var mediatorResponse = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);

        return GetGroupSummaryServerMcpResponse.CreateFromMediatorResponse(mediatorResponse);
    }
}
