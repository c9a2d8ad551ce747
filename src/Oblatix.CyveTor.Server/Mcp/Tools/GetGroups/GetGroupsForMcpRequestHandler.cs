/*
 * Reads the users that the user filter selects and walks their timelines that have a public change
 * log, a summary type and, if given, a listed timeline key. Each group or group list entity in a
 * timeline's real-time index becomes a group model. The models are OData-filtered and limited by
 * summary type and group key. They are then de-duplicated case-insensitively by key and summary
 * type, and also by timeline when timeline fields are requested. Finally they are sorted, capped
 * at maxRowCount and laid out as a groups table with an optional timelines table. Exceptions
 * become notes.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroups;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroups;

/// <summary>
/// Lists the groups of the selected users' published timelines, keyed as reports key them: the groups of the
/// application, document and computer usage timelines, and the tag combinations (group lists) of the tag timelines.
/// Without timeline fields, a group that several timelines have is listed once.
/// </summary>
public class GetGroupsForMcpRequestHandler(
    ILogger<GetGroupsForMcpRequestHandler> logger,
    McpUserFilterReader userFilterReader,
    ITimelineService timelineService,
    IRealTimeChangeLogIndexProvider indexProvider) : IRequestHandler<GetGroupsForMcpRequest, GetGroupsForMcpResponse>
{
    private static readonly string[] GroupColumns = ["key", "summaryType", "name"];
    private static readonly string[] TimelineColumns = ["key", "type"];
    /// <summary>
    /// The result is key, summaryType, name, timeline/key and timeline/type.
    /// </summary>
    private static readonly string[] ValidFields = GroupColumns.Concat(TimelineColumns.Select(c => "timeline/" + c)).ToArray();

    public async Task<GetGroupsForMcpResponse> Handle(GetGroupsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var fields = McpFieldValidation.Validate(request.Fields, ValidFields);
            // Only 1 to 10,000 rows are allowed; anything outside that range throws and ends in
            // notes.
            if (request.MaxRowCount is < 1 or > 10_000)
            {
                throw new ArgumentException("maxRowCount must be between 1 and 10000.");
            }

            var userIds = (await userFilterReader.GetUsersAsync(request.UserFilter, cancellationToken).ConfigureAwait(false))
                .Select(user => user.UserId)
                .ToHashSet();
            var groups = new List<GroupModel>();
            // A timeline is skipped when its owner is not selected, when it has no public change
            // log, or when its schema type has no summary types. A null or empty TimelineKeys list
            // lets every timeline through.
            foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                         .Where(t => userIds.Contains(t.OwnerId) && t.PublicChangeLog != null && TimelineSummaryTypes.GetSummaryTypes(t.Schema.Type.Name).Length > 0
                                     && (request.TimelineKeys is not { Length: > 0 } || request.TimelineKeys.Contains(t.TimelineKey, StringComparer.OrdinalIgnoreCase))))
            {
                var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
                var timelineModel = new ActivityTimelineModel(timeline.TimelineKey, timeline.Schema.Type.Name, timeline.EnvironmentId);
                // The schema's first summary type decides the entity type: tag timelines list tag
                // combinations (group lists), and the others list groups.
                var isTags = TimelineSummaryTypes.GetSummaryTypes(timeline.Schema.Type.Name)[0] == SummaryTypeModel.Tag;
                var entityType = isTags ? ChangeLogEntityTypes.GroupList : ChangeLogEntityTypes.Group;
                foreach (var (entityId, values) in index.GetEntities(entityType))
                {
                    var key = EntityReportDatabase.GetDisplayKey(index, entityType, entityId, values);
                    // A tag combination uses its key as its name. A group uses its name field when
                    // that is a string, and the key otherwise; its summary type comes from the
                    // timeline and the entity values.
                    groups.Add(isTags
                        ? new GroupModel(key, nameof(SummaryTypeModel.Tag), key, timelineModel)
                        : new GroupModel(key, CombinedActivityReader.GetSummaryType(timeline, values).ToString(),
                            values[ChangeLogEntityTypes.NameField] as string ?? key, timelineModel));
                }
            }

            // ApplicationAndTitle is matched as Application. An empty set means no summary type
            // filter.
            var summaryTypes = (request.SummaryTypes ?? []).Select(type => type == SummaryTypeModel.ApplicationAndTitle ? SummaryTypeModel.Application : type)
                .Select(type => type.ToString())
                .ToHashSet();
            // Any field starting with timeline/ adds a timelineRef column and the timelines table.
            var includeTimelines = fields.Any(field => field.StartsWith("timeline/", StringComparison.OrdinalIgnoreCase));
            // The OData filter runs first, on all groups, and empty keys are dropped after it.
            // DistinctBy keeps the first match. Example: 'Code' and 'code' of one summary type on
            // two timelines give one row without timeline fields, and two rows with them.
            var matching = GroupModel.ApplyODataFilter(groups, request.Filter)
                .Where(group => group.Key.Length > 0
                                && (summaryTypes.Count == 0 || summaryTypes.Contains(group.SummaryType))
                                && (request.GroupKeys is not { Length: > 0 } || request.GroupKeys.Contains(group.Key, StringComparer.OrdinalIgnoreCase)))
                .DistinctBy(group => (group.Key.ToUpperInvariant(), group.SummaryType, includeTimelines ? group.Timeline.Key : null))
                .OrderBy(group => group.SummaryType, StringComparer.Ordinal).ThenBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var rows = matching.Take(request.MaxRowCount).ToArray();
            // Refs are handed out by the groups table's timelineRef selector, so the timelines
            // table lists the timelines the shown rows referred to.
            var timelines = new McpRefTableBuilder<ActivityTimelineModel>();
            var groupsTable = McpTableFactory.Create(rows,
                GroupColumns.Where(fields.Contains).Concat(includeTimelines ? ["timelineRef"] : []).ToArray(),
                new Dictionary<string, Func<GroupModel, object?>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "key", group => group.Key },
                    { "summaryType", group => group.SummaryType },
                    { "name", group => group.Name },
                    { "timelineRef", group => timelines.GetRef(group.Timeline) },
                });

            // The timelines table always starts with ref, followed by whichever of key and type
            // were requested.
            return new GetGroupsForMcpResponse(
                Notes: rows.Length < matching.Length ? $"Showing {rows.Length} of {matching.Length} groups." : null,
                Groups: groupsTable,
                Timelines: includeTimelines
                    ? McpTableFactory.Create(timelines.Rows, new[] { "ref" }.Concat(TimelineColumns.Where(c => fields.Contains("timeline/" + c))).ToArray(),
                        new Dictionary<string, Func<(int Ref, ActivityTimelineModel Item), object?>>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "ref", row => row.Ref },
                            { "key", row => row.Item.Key },
                            { "type", row => row.Item.Type },
                        })
                    : null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting groups");
            // Any exception is returned as the notes of a response without tables.
            return new GetGroupsForMcpResponse(Notes: ex.Message);
        }
    }
}
