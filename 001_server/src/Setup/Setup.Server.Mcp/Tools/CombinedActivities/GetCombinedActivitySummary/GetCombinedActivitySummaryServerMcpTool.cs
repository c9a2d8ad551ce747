/*
 * Exposes the combined activity summary query as a tool, using the same sequence as the
 * combined-activities tool. It resolves the user id, has the request build the mediator request
 * with that id, awaits the mediator, and wraps the answer in the tool's response record. Only the
 * request and response types and the tool description differ. The class keeps no per-call state.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;

/// <summary>
/// Lets the ModelContextProtocol server discover this class as holding a tool method.
/// </summary>
[McpServerToolType]
public class GetCombinedActivitySummaryServerMcpTool
{
    /// <summary>
    /// Routes the summary mediator request to its handler.
    /// </summary>
    private readonly IMcpMediator _mcpMediator;
    /// <summary>
    /// Converts the caller's user id string into the numeric id used downstream.
    /// </summary>
    private readonly McpUserIdResolver _userIdResolver;

    public GetCombinedActivitySummaryServerMcpTool(
        IMcpMediator mcpMediator,
        McpUserIdResolver userIdResolver)
    {
        _mcpMediator = mcpMediator;
        _userIdResolver = userIdResolver;
    }

    /// <summary>
    /// The Description tells callers how totals are counted, that results can be bucketed by time,
    /// and when the lighter group summary tool is the better choice.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Returns combined activity summary for current user - total duration for combined activity, " +
                 "ordered by duration descending. " +
                 "Draft tag activities are not counted, matching reports in the UI. " +
                 "Totals are based on selected fields (e.g. activity/name to get total times by activity name). " +
                 "If multiple activities have the same selected field values, they are counted multiple times. " +
                 "Useful for getting combined summary of multiple timelines. " +
                 "You can, for instance, get total time used for an application while certain tag was used. " +
                 "Optionally groups results into time buckets (year, month, week, day, hour). " +
                 "Before using this tool it is suggested to use get timeline and summary types tool. " +
                 "If advanced queries are not required, use get group summary tool for performance reasons. " +
                 "Use filters to further optimize query performance. " +
                 "Use other tools to get a list of timeline or group keys.")]
    public async Task<GetCombinedActivitySummaryServerMcpResponse> GetCombinedActivitySummary(
        GetCombinedActivitySummaryServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        // Must run before CreateMediatorRequest, which takes the resolved id rather than the raw
        // string.
        var userId = await _userIdResolver.ResolveAsync(request.UserId, cancellationToken);
        var mediatorRequest = request.CreateMediatorRequest(userId);
        // Awaits the mediator with the caller's cancellation token, so cancellation reaches the
        // summary handler.
        var response = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);

        // Adapts the mediator answer to the tool response type that is returned to the caller.
        return GetCombinedActivitySummaryServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
