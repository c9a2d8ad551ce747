/*
 * Checks the request, then reads the report activities of the selected users from the real start
 * of fromDate to the real end of toDate under the day start shift. It keeps activities whose group
 * fits the summary type and the optional timeline and group key lists. Their durations are summed
 * per group and, with a time grouping, per bucket. Per-group totals drive the minimum duration
 * filter; rows are sorted newest bucket first, then longest first, and capped at maxRowCount. A
 * bucket table is built from the refs the rows used. Exceptions become notes.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroupSummary;

/// <summary>
/// Sums, as reports do, the time of the selected users' activities of one summary type over whole days (shifted by
/// the day start shift) by group, optionally per time bucket: applications, documents, web sites, tag combinations
/// (drafts not counted), or applications with their window titles.
/// </summary>
public class GetGroupSummaryForMcpRequestHandler(
    ILogger<GetGroupSummaryForMcpRequestHandler> logger,
    McpUserFilterReader userFilterReader,
    ReportTimelineActivityReader activityReader,
    GlobalAppSettings appSettings) : IRequestHandler<GetGroupSummaryForMcpRequest, GetGroupSummaryForMcpResponse>
{
    private static readonly string[] ValidFields = ["key", "name", "duration"];

    public async Task<GetGroupSummaryForMcpResponse> Handle(GetGroupSummaryForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var fields = McpFieldValidation.Validate(request.Fields, ValidFields);
            // Only 1 to 10,000 rows are allowed. For example, 0 or 10,001 throws, and the catch
            // returns the message as notes.
            if (request.MaxRowCount is < 1 or > 10_000)
            {
                throw new ArgumentException("maxRowCount must be between 1 and 10000.");
            }

            if (request.SummaryType == SummaryTypeModel.ComputerUsage)
            {
                throw new ArgumentException("The group summary does not work on computer usage; use the get combined activity summary tool.");
            }

            if (request.ToDate < request.FromDate)
            {
                throw new ArgumentException("toDate must not be before fromDate.");
            }

            var snapshot = appSettings.GetSnapshot();
            var shift = snapshot.GetDayStartShift();
            var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();
            // The request's grouping is mapped to the activity grouping enum by member name. For
            // example, Week parses to CombinedActivitySummaryGroupByTime.Week, and a name missing
            // there throws.
            CombinedActivitySummaryGroupByTime? groupByTime = request.GroupByTime is { } kind ? Enum.Parse<CombinedActivitySummaryGroupByTime>(kind.ToString()) : null;
            // User ids are passed to the activity reader as invariant-culture strings.
            var userIds = (await userFilterReader.GetUsersAsync(request.UserFilter, cancellationToken).ConfigureAwait(false))
                .Select(user => user.UserId.ToString(CultureInfo.InvariantCulture))
                .ToArray();
            var activities = await activityReader.GetAsync([], null, userIds, request.FromDate.RealDayStartTime(shift).Value,
                request.ToDate.RealDayEndTime(shift).Value, cancellationToken).ConfigureAwait(false);

            // Maps a group key, case-insensitively, to the first key and name seen for it, so keys
            // that differ only in case add up under one spelling.
            var groups = new Dictionary<string, (string Key, string Name)>(StringComparer.OrdinalIgnoreCase);
            // Holds the duration per (bucket, key). Without a time grouping every bucket is
            // default(DateTime), so each key has one entry.
            var durations = new Dictionary<(DateTime Bucket, string Key), TimeSpan>();
            foreach (var activity in activities)
            {
                // An activity is skipped if it has no group for the summary type, if its timeline
                // is not in TimelineKeys, or if its key is not in GroupKeys. A null or empty list
                // does not filter.
                if (GetGroup(activity, request.SummaryType) is not { } group
                    || request.TimelineKeys is { Length: > 0 } && !request.TimelineKeys.Contains(activity.Timeline.TimelineKey, StringComparer.OrdinalIgnoreCase)
                    || request.GroupKeys is { Length: > 0 } && !request.GroupKeys.Contains(group.Key, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first spelling is stored and reused. For example, 'Code' followed by 'code'
                // both add to 'Code'.
                var key = groups.TryGetValue(group.Key, out var known) ? known.Key : (groups[group.Key] = group).Key;
                // Each piece that McpTimeBuckets.Split yields for the activity adds its end minus
                // start to that piece's bucket.
                foreach (var (bucket, start, end) in McpTimeBuckets.Split(activity.Start, activity.End, groupByTime, shift, firstDayOfWeek))
                {
                    var bucketKey = (groupByTime == null ? default : bucket, key);
                    durations[bucketKey] = durations.GetValueOrDefault(bucketKey) + (end - start);
                }
            }

            // These totals over all buckets per key are used only for the MinTotalDuration test,
            // so a group's rows pass or fail together in every bucket.
            var totals = durations.GroupBy(d => d.Key.Key).ToDictionary(g => g.Key, g => g.Aggregate(TimeSpan.Zero, (total, d) => total + d.Value));
            // Example: key A has 2h in one week and 30m in the next, and MinTotalDuration is 2h.
            // Both rows stay, since A's total is 2h30m.
            var summaries = durations
                .Where(d => request.MinTotalDuration == null || totals[d.Key.Key] >= request.MinTotalDuration)
                .OrderByDescending(d => d.Key.Bucket).ThenByDescending(d => d.Value)
                .ToArray();
            // Only the shown rows are capped. TotalDuration and the bucket totals below still sum
            // all summaries that passed the filter.
            var rows = summaries.Take(request.MaxRowCount).ToArray();
            // Refs are handed out by the summary table's timeBucketRef selector, so the summary
            // table is created before buckets.Rows is read for the bucket table.
            var buckets = new McpRefTableBuilder<DateTime>();
            var summaryTable = McpTableFactory.Create(rows,
                ValidFields.Where(fields.Contains).Concat(groupByTime == null ? [] : ["timeBucketRef"]).ToArray(),
                new Dictionary<string, Func<KeyValuePair<(DateTime Bucket, string Key), TimeSpan>, object?>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "key", row => row.Key.Key },
                    { "name", row => groups[row.Key.Key].Name },
                    { "duration", row => row.Value },
                    { "timeBucketRef", row => buckets.GetRef(row.Key.Bucket) },
                });

            // The truncation note comes first; otherwise 'no activities' appears when no summary
            // passed the filters. DayStartShift is left out when its hour part is zero, and
            // FirstDayOfWeek is left out unless grouping by week.
            return new GetGroupSummaryForMcpResponse(
                Notes: rows.Length < summaries.Length ? $"Showing {rows.Length} of {summaries.Length} group summaries." :
                summaries.Length == 0 ? "No activities in the date range." : null,
                TotalDuration: summaries.Aggregate(TimeSpan.Zero, (total, d) => total + d.Value),
                TimeBuckets: groupByTime == null
                    ? null
                    : McpTableFactory.Create(buckets.Rows, ["ref", "date", "totalDuration"],
                        new Dictionary<string, Func<(int Ref, DateTime Item), object?>>
                        {
                            { "ref", row => row.Ref },
                            { "date", row => row.Item.AsStartDateOnly(shift).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                            { "totalDuration", row => summaries.Where(s => s.Key.Bucket == row.Item).Aggregate(TimeSpan.Zero, (total, s) => total + s.Value) },
                        }),
                GroupSummaries: summaryTable,
                DayStartShift: shift.Hours == 0 ? null : shift,
                FirstDayOfWeek: groupByTime == CombinedActivitySummaryGroupByTime.Week ? firstDayOfWeek : null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting group summary");
            return new GetGroupSummaryForMcpResponse(Notes: ex.Message);
        }
    }

    /// <summary>
    /// The key and name of the activity's group of the summary type; null for an activity of another summary type.
    /// </summary>
    private static (string Key, string Name)? GetGroup(ReportActivity activity, SummaryTypeModel summaryType)
    {
        // Activities on timelines whose schema type has no summary types never form a group.
        if (TimelineSummaryTypes.GetSummaryTypes(activity.Timeline.Schema.Type.Name).Length == 0)
        {
            return null;
        }

        var activityType = CombinedActivityReader.GetSummaryType(activity.Timeline, activity.Group);
        // Tag activities fit only the Tag type, when tagged and not Draft, and are keyed and named
        // by the tags' display key. Application activities with a group key fit
        // ApplicationAndTitle as 'key - activity name', for example 'app - Inbox'. Other non-tag
        // activities fit only their own type when they have a group key, and the name falls back
        // to the key.
        return (activityType, summaryType) switch
        {
            (SummaryTypeModel.Tag, SummaryTypeModel.Tag) when activity.Activity.Tags.Length > 0 && activity.Activity.Status != nameof(TagActivityStatus.Draft) =>
                (activity.Activity.Tags.GetDisplayKey(), activity.Activity.Tags.GetDisplayKey()),
            (SummaryTypeModel.Application, SummaryTypeModel.ApplicationAndTitle) when activity.GroupKey != null =>
                ($"{activity.GroupKey} - {activity.Activity.Name}", $"{activity.GroupName ?? activity.GroupKey} - {activity.Activity.Name}"),
            (not SummaryTypeModel.Tag, _) when activityType == summaryType && activity.GroupKey != null => (activity.GroupKey, activity.GroupName ?? activity.GroupKey),
            _ => null
        };
    }
}
