/*
 * Resolves the request's user filter to a set of user ids, then fetches every timeline and keeps
 * those owned by one of those users. The kept timelines are grouped by schema type name, ignoring
 * case, and each group becomes one entry with its display name, timeline count, summary types and
 * suggested fields. Any exception is logged and its message is returned as the response's note
 * instead of being rethrown.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelineAndSummaryTypes;

/// <summary>
/// Lists the timeline types of the selected users' timelines that hold activities, with their summary types and
/// suggested fields; auto tag timelines hold settings and are left out.
/// </summary>
public class GetTimelineAndSummaryTypesForMcpRequestHandler(
    ILogger<GetTimelineAndSummaryTypesForMcpRequestHandler> logger,
    McpUserFilterReader userFilterReader,
    ITimelineService timelineService)
    : IRequestHandler<GetTimelineAndSummaryTypesForMcpRequest, GetTimelineAndSummaryTypesForMcpResponse>
{
    public async Task<GetTimelineAndSummaryTypesForMcpResponse> Handle(GetTimelineAndSummaryTypesForMcpRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            // A hash set makes the owner check for each timeline a constant-time lookup, and a
            // user that the filter returns twice collapses to one id.
            var userIds = (await userFilterReader.GetUsersAsync(request.UserFilter, cancellationToken).ConfigureAwait(false))
                .Select(user => user.UserId)
                .ToHashSet();
            // Grouping and sorting ignore case, so type names that differ only in case share one
            // entry keyed by the spelling met first. For example, two timelines of one type and
            // one of another give two entries with counts 2 and 1, sorted by name.
            var timelineTypes = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(timeline => userIds.Contains(timeline.OwnerId))
                .GroupBy(timeline => timeline.Schema.Type.Name, StringComparer.OrdinalIgnoreCase)
                .Where(type => !string.Equals(type.Key, ChangeLogSchemas.AutoTag.Type.Name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(type => type.Key, StringComparer.OrdinalIgnoreCase)
                .Select(type => new TimelineTypeInfoModel(
                    type.Key,
                    ChangeLogSchemas.GetDisplayName(type.Key) ?? type.Key,
                    type.Count(),
                    TimelineSummaryTypes.GetSummaryTypes(type.Key),
                    TimelineSummaryTypes.GetSuggestedFields(type.Key)))
                .ToArray();

            // The note is set only when no type is left, which includes the case where the
            // selected users own nothing but auto tag timelines.
            return new GetTimelineAndSummaryTypesForMcpResponse(
                Notes: timelineTypes.Length == 0 ? "The selected users have no timelines." : null,
                TimelineTypes: timelineTypes);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting timeline and summary types");
            return new GetTimelineAndSummaryTypesForMcpResponse(Notes: ex.Message);
        }
    }
}
