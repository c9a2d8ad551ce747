/*
 * Exposes the combined-activities query as a tool. Each call runs three steps in order. It
 * resolves the requested user id, builds the mediator request with that id, and awaits the
 * mediator. It then wraps the mediator's answer in the tool response record. The class keeps no
 * state between calls other than its two injected services.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// Marks the class as a container of tool methods for the ModelContextProtocol server to discover.
/// </summary>
[McpServerToolType]
public class GetCombinedActivitiesServerMcpTool
{
    /// <summary>
    /// Dispatches the shared mediator request to whatever handler produces the combined-activities
    /// tables.
    /// </summary>
    private readonly IMcpMediator _mcpMediator;
    /// <summary>
    /// Turns the caller-supplied user id string into the numeric id the mediator request needs.
    /// </summary>
    private readonly McpUserIdResolver _userIdResolver;

    public GetCombinedActivitiesServerMcpTool(
        IMcpMediator mcpMediator,
        McpUserIdResolver userIdResolver)
    {
        _mcpMediator = mcpMediator;
        _userIdResolver = userIdResolver;
    }

    /// <summary>
    /// UseStructuredContent asks the SDK to return the response record as structured content. The
    /// Description is the text a caller reads about the tool.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Returns combined activities from multiple timelines for the specified time range. " +
                 "Useful for getting activity details." +
                 "Before using this tool it is suggested to use get timeline and summary types tool. " +
                 "Activities are merged by time intervals to show overlapping activities. " +
                 "A lot of data can be returned. Use this method only when activity details are needed. " +
                 "Use filtering and fields to limit the amount of returned data. " +
                 "Draft tag activities are excluded unless includeDrafts is true.\n" +
                 "## Data Model\n" +
                 "Results are combined activities where multiple activities overlap. " +
                 "Each combined activity has a time range (startTime, endTime) and an activityRefs array containing one " +
                 "activity from each active timeline during that time. " +
                 "Activities from different timeline types have different available fields - check get timeline and " +
                 "summary types tool for available fields. " +
                 "When screenshot fields are requested, combined activities also include a screenshotRefs array with " +
                 "screenshots taken during that time block.")]
    public async Task<GetCombinedActivitiesServerMcpResponse> GetCombinedActivities(
        GetCombinedActivitiesServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        // Resolution must happen first because CreateMediatorRequest accepts only the resolved id.
        // Per the parameter description, a null UserId stands for the current user.
        var userId = await _userIdResolver.ResolveAsync(request.UserId, cancellationToken);
        var mediatorRequest = request.CreateMediatorRequest(userId);
        // The same cancellation token flows through resolution and the mediator call, so a
        // cancelled request can stop at either await.
        var response = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);

        // Copies the mediator tables into the tool's response type unchanged.
        return GetCombinedActivitiesServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
