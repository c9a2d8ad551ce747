/*
 * Builds the timeline listing for the selected users. Handle validates the requested fields and
 * loads users and environments into lookup dictionaries keyed by id. It then turns each timeline
 * owned by a selected user into a TimelineModel, applies the OData filter and sorts the result by
 * key. CreateResponse flattens the models into a timeline table whose environmentRef and ownerRef
 * columns point into separate environment and user tables. Reading activity times costs one index
 * read per timeline, so it happens only when a requested field or the filter text needs them.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelines;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelines;

/// <summary>
/// Lists the timelines of the selected users with their environments and owners. Activity times are read from the
/// timelines' change logs only where they are asked for or filtered on.
/// </summary>
public class GetTimelinesForMcpRequestHandler(
    ILogger<GetTimelinesForMcpRequestHandler> logger,
    McpUserFilterReader userFilterReader,
    ITimelineService timelineService,
    TimelineEnvironmentDatabase environmentDatabase,
    IRealTimeChangeLogIndexProvider indexProvider) : IRequestHandler<GetTimelinesForMcpRequest, GetTimelinesForMcpResponse>
{
    /// <summary>
    /// These are the timeline table's own columns in output order, and each one needs a matching
    /// selector in FieldSelectors.
    /// </summary>
    private static readonly string[] TimelineColumns = ["key", "type", "lastUpdatedUtcTime", "firstActivityStartTime", "lastActivityEndTime"];

    /// <summary>
    /// A caller may request the timeline columns, the environment columns under the environment
    /// prefix, and the user fields except user/primaryTeamId.
    /// </summary>
    private static readonly string[] ValidFields = TimelineColumns
        .Concat(EnvironmentTable.Columns.Select(column => EnvironmentTable.FieldPrefix + column))
        .Concat(UserTable.Fields.Where(field => field != "user/primaryTeamId"))
        .ToArray();

    /// <summary>
    /// The lookup ignores case, so a column name finds its selector in any casing; the two ref
    /// selectors read the numbers that CreateResponse assigns.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<TimelineTableRow, object?>> FieldSelectors =
        new Dictionary<string, Func<TimelineTableRow, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "key", row => row.Timeline.Key },
            { "type", row => row.Timeline.Type },
            { "lastUpdatedUtcTime", row => row.Timeline.LastUpdatedUtcTime },
            { "firstActivityStartTime", row => row.Timeline.FirstActivityStartTime },
            { "lastActivityEndTime", row => row.Timeline.LastActivityEndTime },
            { "environmentRef", row => row.EnvironmentRef },
            { "ownerRef", row => row.OwnerRef },
        };

    public async Task<GetTimelinesForMcpResponse> Handle(GetTimelinesForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var fields = McpFieldValidation.Validate(request.Fields, ValidFields);
            // This is a plain substring test. Any filter containing "Activity" in any case turns
            // the reading on, because the filter runs on the finished models and needs the times
            // already set.
            var readActivityTimes = fields.Contains("firstActivityStartTime") || fields.Contains("lastActivityEndTime") ||
                                    request.Filter?.Contains("Activity", StringComparison.OrdinalIgnoreCase) == true;

            var users = await userFilterReader.GetUsersAsync(request.UserFilter, cancellationToken).ConfigureAwait(false);
            // ToDictionary throws if the reader returns the same user id twice, so the reader must
            // return each id at most once.
            var userById = users.ToDictionary(user => user.UserId, UserModel.Create);
            // An environment whose owner is outside the selection gets a null owner. DistinctBy
            // keeps the first environment per id, ignoring case, which keeps the ToDictionary
            // after it from throwing on a duplicate id.
            var environmentById = (await environmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Select(environment => EnvironmentModel.Create(environment,
                    environment.OwnerId is { } ownerId ? userById.GetValueOrDefault(ownerId) : null))
                .DistinctBy(environment => environment.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(environment => environment.Id, StringComparer.OrdinalIgnoreCase);

            var models = new List<TimelineModel>();
            foreach (var timeline in await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            {
                // Timelines of unselected users are skipped before their index is read.
                if (userById.TryGetValue(timeline.OwnerId, out var owner))
                {
                    // When the times are not needed, both stay null as the tuple's default.
                    var (first, last) = readActivityTimes ? await GetActivityTimesAsync(timeline, cancellationToken).ConfigureAwait(false) : default;
                    models.Add(new TimelineModel(timeline.TimelineKey, timeline.Schema.Type.Name, timeline.LastUpdate.UpdatedUtcTime,
                        first, last, environmentById.GetValueOrDefault(timeline.EnvironmentId), owner));
                }
            }

            // The filter sees the full models, including the environment and owner navigations,
            // before the requested fields narrow the output. Sorting by key with the ordinal
            // comparer keeps the order stable.
            var timelines = models.ApplyODataFilter(request.Filter).OrderBy(timeline => timeline.Key, StringComparer.Ordinal).ToArray();
            return CreateResponse(timelines, fields);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting timelines");
            return new GetTimelinesForMcpResponse(Notes: ex.Message);
        }
    }

    /// <summary>
    /// Returns null times for a timeline that has no public change log or no activities.
    /// </summary>
    private async Task<(string? First, string? Last)> GetActivityTimesAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        if (timeline.PublicChangeLog == null)
        {
            return default;
        }

        var activities = (await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false)).GetActivities();
        // The earliest start is taken from the first activity, so this counts on the index keeping
        // activities in start order. The end is the maximum over all activities, because an
        // earlier activity can end later: 9:00-12:00 and 10:00-11:00 give 9:00 and 12:00.
        return activities.Length == 0
            ? default
            : (Format(activities[0].Interval.Start), Format(activities.Max(activity => activity.Interval.End)));
    }

    /// <summary>
    /// UTC times are converted to the server's local time before formatting, and local or
    /// unspecified times are formatted as they are.
    /// </summary>
    private static string Format(DateTime time) =>
        McpDateTimeFormatter.Format(time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time);

    /// <summary>
    /// Refs are numbered from 1 in order of first use, following the sorted timelines, so the same
    /// input always gives the same refs.
    /// </summary>
    private static GetTimelinesForMcpResponse CreateResponse(TimelineModel[] timelines, IReadOnlySet<string> fields)
    {
        var includeEnvironments = EnvironmentTable.ContainsAnyEnvironmentFields(fields);
        var includeUsers = UserTable.ContainsAnyUserFields(fields);
        var environmentRows = new Dictionary<string, EnvironmentTableRow>(StringComparer.OrdinalIgnoreCase);
        var userTable = new UserTableBuilder();

        // ToArray runs the lambda right away. The environment rows and the user table are filled
        // as a side effect, so they must be read only after this line.
        var rows = timelines.Select(timeline =>
        {
            int? environmentRef = null;
            if (includeEnvironments && timeline.Environment is { } environment)
            {
                // Each environment id gets one row, matched ignoring case.
                if (!environmentRows.TryGetValue(environment.Id, out var row))
                {
                    // A new row's ref is the row count plus one, so the third distinct environment
                    // gets ref 3.
                    environmentRows.Add(environment.Id, row = new EnvironmentTableRow(environmentRows.Count + 1, environment, null));
                }

                environmentRef = row.Ref;
            }

            return new TimelineTableRow(timeline, environmentRef,
                includeUsers && timeline.Owner != null ? userTable.GetRef(timeline.Owner) : null);
        }).ToArray();

        // The output keeps only the requested timeline columns, in TimelineColumns order, and adds
        // a ref column when any environment or user field was requested.
        var columns = TimelineColumns.Where(fields.Contains)
            .Concat(includeEnvironments ? ["environmentRef"] : [])
            .Concat(includeUsers ? ["ownerRef"] : [])
            .ToArray();

        // The environment table gets only the requested environment fields, and it is built only
        // when at least one was asked for.
        return new GetTimelinesForMcpResponse(
            Timelines: McpTableFactory.Create(rows, columns, FieldSelectors),
            Environments: includeEnvironments
                ? McpTableFactory.Create(environmentRows.Values, EnvironmentTable.GetReferencedFields(fields), EnvironmentTable.FieldSelectors)
                : null,
            Users: includeUsers
                ? McpTableFactory.CreateIfNotEmpty(userTable.Rows, UserTable.GetFields(fields).ToArray(), UserTable.FieldSelectors)
                : null);
    }
}
