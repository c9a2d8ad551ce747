/*
 * Answers the combined activity summary tool. It reads a user's published, non-draft slices from
 * the start of the first day to the end of the last, both moved by the day start shift, and adds
 * time to every projected activity a slice holds. Where time grouping is asked for, durations are
 * kept per bucket and activity; otherwise all time falls into one default bucket per activity.
 * Results are filtered by minimum duration, sorted newest bucket first and then longest first, and
 * cut to the row limit. Any exception becomes a logged response whose notes hold its message.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;

/// <summary>
/// Sums the time of a user's combined activities over whole days (shifted by the day start shift) by the requested
/// fields: each activity of a block that passes the filter counts the block's time for its field values (once per
/// activity), optionally per time bucket. Drafts are not counted, as in reports.
/// </summary>
public class GetCombinedActivitySummaryForMcpRequestHandler(
    ILogger<GetCombinedActivitySummaryForMcpRequestHandler> logger,
    CombinedActivityReader combinedActivityReader,
    GlobalAppSettings appSettings) : IRequestHandler<GetCombinedActivitySummaryForMcpRequest, GetCombinedActivitySummaryForMcpResponse>
{
    public async Task<GetCombinedActivitySummaryForMcpResponse> Handle(GetCombinedActivitySummaryForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Only activity fields are valid here, not screenshot or environment fields, and the
            // returned names are not needed.
            McpFieldValidation.Validate(request.Fields.Select(f => f.Name), CombinedActivityTables.Fields.ToArray());
            if (request.MaxRowCount is < 1 or > 10_000)
            {
                throw new ArgumentException("maxRowCount must be between 1 and 10000.");
            }

            // Equal dates pass and cover one whole day.
            if (request.ToDate < request.FromDate)
            {
                throw new ArgumentException("toDate must not be before fromDate.");
            }

            // One settings snapshot supplies both the day start shift and the first day of the
            // week, so the bucketing and the reported values agree.
            var snapshot = appSettings.GetSnapshot();
            var shift = snapshot.GetDayStartShift();
            var firstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek();
            var matches = CombinedActivityBlockModel.CompileFilter(request.Filter);
            // The false argument means the summary never builds an environments table.
            var tables = new CombinedActivityTables(request.Fields, false);
            // Each sum is keyed by the bucket (default when not grouping by time) and the
            // projected activity.
            var durations = new Dictionary<(DateTime Bucket, ActivityModel Activity), TimeSpan>();
            await foreach (var slice in combinedActivityReader.GetAsync(request.Fields, request.FromDate.RealDayStartTime(shift).Value,
                               request.ToDate.RealDayEndTime(shift).Value, request.UserId, request.SummaryTypes, request.TimelineKeys, request.GroupKeys, null,
                               ActivityStatusFilter.ExcludeDrafts, cancellationToken).ConfigureAwait(false))
            {
                // The filter gets a block with no screenshots, so a screenshot condition sees an
                // empty list.
                if (matches != null && !matches(new CombinedActivityBlockModel(slice.StartTime, slice.EndTime, slice.Activities.ToArray(), [])))
                {
                    continue;
                }

                // There is no Distinct here. Two activities of a slice that project to the same
                // model add the slice's time twice to that key, so a 30-minute slice gives 60
                // minutes.
                var activities = slice.Activities.Select(tables.Project).OfType<ActivityModel>().ToArray();
                // Every (bucket, start, end) piece adds end minus start to the key of each
                // activity of the slice.
                foreach (var (bucket, start, end) in McpTimeBuckets.Split(McpDateTimeFormatter.Parse(slice.StartTime), McpDateTimeFormatter.Parse(slice.EndTime),
                             request.GroupByTime, shift, firstDayOfWeek))
                {
                    foreach (var activity in activities)
                    {
                        // Without time grouping the bucket is forced to default, so every piece of
                        // an activity lands in one key.
                        var key = (request.GroupByTime == null ? default : bucket, activity);
                        durations[key] = durations.GetValueOrDefault(key) + (end - start);
                    }
                }
            }

            // MinDuration is inclusive and applies to each bucket and activity pair, not to an
            // activity's total over all buckets.
            var summaries = durations
                .Where(d => request.MinDuration == null || d.Value >= request.MinDuration)
                .OrderByDescending(d => d.Key.Bucket).ThenByDescending(d => d.Value)
                .ToArray();
            // Rows are cut after sorting, so the longest entries of the newest buckets are kept.
            var rows = summaries.Take(request.MaxRowCount).ToArray();
            // Bucket refs are handed out while the summary table is built, so the bucket table
            // below reads its rows after that.
            var buckets = new McpRefTableBuilder<DateTime>();
            var summaryTable = McpTableFactory.Create(rows,
                request.GroupByTime == null ? ["duration", "activityRef"] : ["duration", "timeBucketRef", "activityRef"],
                new Dictionary<string, Func<KeyValuePair<(DateTime Bucket, ActivityModel Activity), TimeSpan>, object?>>
                {
                    { "duration", row => row.Value },
                    { "timeBucketRef", row => buckets.GetRef(row.Key.Bucket) },
                    { "activityRef", row => tables.GetActivityRef(row.Key.Activity) },
                });

            // TotalDuration and each bucket's totalDuration sum every summary that passed the
            // minimum duration, including those beyond the row limit, so either can exceed the sum
            // of the shown rows. FirstDayOfWeek is reported only for weekly grouping.
            return new GetCombinedActivitySummaryForMcpResponse(
                Notes: rows.Length < summaries.Length ? $"Showing {rows.Length} of {summaries.Length} summaries." :
                summaries.Length == 0 ? "No activities in the date range." : null,
                TotalDuration: summaries.Aggregate(TimeSpan.Zero, (total, d) => total + d.Value),
                CombinedActivitySummaries: summaryTable,
                Activities: tables.CreateActivities(),
                Timelines: tables.CreateTimelines(),
                Groups: tables.CreateGroups(),
                TimeBuckets: request.GroupByTime == null
                    ? null
                    : McpTableFactory.Create(buckets.Rows, ["ref", "datetime", "totalDuration"],
                        new Dictionary<string, Func<(int Ref, DateTime Item), object?>>
                        {
                            { "ref", row => row.Ref },
                            { "datetime", row => McpDateTimeFormatter.Format(row.Item) },
                            { "totalDuration", row => summaries.Where(s => s.Key.Bucket == row.Item).Aggregate(TimeSpan.Zero, (total, s) => total + s.Value) },
                        }),
                DayStartShift: shift.Hours == 0 ? null : shift,
                FirstDayOfWeek: request.GroupByTime == CombinedActivitySummaryGroupByTime.Week ? firstDayOfWeek : null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting combined activity summary");
            return new GetCombinedActivitySummaryForMcpResponse(Notes: ex.Message);
        }
    }
}
