/*
 * Answers the combined activities tool. It checks the request, reads the user's published timeline
 * slices through the reader, and turns each slice into a block that carries the screenshots
 * falling inside it. Each block is tested by the compiled filter before projection. Its activities
 * are then cut down to the requested fields, and the block is merged into the previous one where
 * the two touch and now hold the same activities. The response is built only after every slice is
 * read, so the row limit and the "showing n of m" note can both use the full block count. Any
 * exception, including a failed request check, becomes a logged response whose notes hold its
 * message.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivities;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// Lists the blocks of combined activities of a user's published timelines between two local times: the filter
/// tests the blocks as read, then the activities are cut down to the requested fields and adjacent blocks that are
/// then alike are merged. Screenshots are the current user's own, read only where a screenshot field or filter asks
/// for them. Drafts are left out unless asked for.
/// </summary>
public class GetCombinedActivitiesForMcpRequestHandler(
    ILogger<GetCombinedActivitiesForMcpRequestHandler> logger,
    CombinedActivityReader combinedActivityReader,
    ScreenshotsDatabase screenshotsDatabase,
    ScreenshotsUiService screenshotsUiService,
    IUserAccessor userAccessor) : IRequestHandler<GetCombinedActivitiesForMcpRequest, GetCombinedActivitiesForMcpResponse>
{
    /// <summary>
    /// Prefix of the requested screenshot fields; the part after it names a column of the
    /// screenshots table.
    /// </summary>
    private const string ScreenshotPrefix = "screenshot/";
    private const string EnvironmentField = "environment/id";
    private static readonly string[] ScreenshotColumns = ["sequence", "time", "width", "height", "fileSize", "mimeType"];

    /// <summary>
    /// Every field a request may name: the activity fields, each screenshot column with the prefix,
    /// and the environment id field, so "screenshot/width" is valid.
    /// </summary>
    private static readonly string[] ValidFields =
        CombinedActivityTables.Fields.Concat(ScreenshotColumns.Select(c => ScreenshotPrefix + c)).Append(EnvironmentField).ToArray();

    public async Task<GetCombinedActivitiesForMcpResponse> Handle(GetCombinedActivitiesForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The returned names are used below with Contains, to pick the screenshot columns and
            // to tell whether environments are wanted.
            var names = McpFieldValidation.Validate(request.Fields.Select(f => f.Name), ValidFields);
            // The bounds are inclusive: 1 and 10000 pass, while 0 and 10001 throw, and the catch
            // turns that into a notes-only response.
            if (request.MaxRowCount is < 1 or > 10_000)
            {
                throw new ArgumentException("maxRowCount must be between 1 and 10000.");
            }

            var (from, to) = (McpDateTimeFormatter.Parse(request.FromTime), McpDateTimeFormatter.Parse(request.ToTime));
            // Equal times are rejected too, so the range is never empty.
            if (to <= from)
            {
                throw new ArgumentException("toTime must be after fromTime.");
            }

            // With drafts included, an activity/status field of tag summary type is added to the
            // fields that are read and projected. The names checked above stay as requested.
            var fields = request.IncludeDrafts ? request.Fields.Append(new FieldToInclude("activity/status", SummaryTypeModel.Tag)).ToArray() : request.Fields;
            var screenshotColumns = ScreenshotColumns.Where(c => names.Contains(ScreenshotPrefix + c)).ToArray();
            // Screenshots are read only where a screenshot column is requested or the filter text
            // contains "screenshots/" in any case. Otherwise every block gets an empty screenshot
            // list and the screenshot store is not queried.
            var screenshots = screenshotColumns.Length > 0 || request.Filter?.Contains("screenshots/", StringComparison.OrdinalIgnoreCase) == true
                ? await ReadScreenshotsAsync(request.UserId, from, to, cancellationToken).ConfigureAwait(false)
                : [];
            // A null result means there is no filter, and every block passes.
            var matches = CombinedActivityBlockModel.CompileFilter(request.Filter);
            // The tables project activities to the requested fields and later build the
            // activities, timelines, groups and environments tables of the response.
            var tables = new CombinedActivityTables(fields, names.Contains(EnvironmentField));

            var blocks = new List<CombinedActivityBlockModel>();
            // Slices come in the reader's order, and the merging below only joins a block to the
            // one added just before it. Drafts are excluded unless the request asks for them.
            await foreach (var slice in combinedActivityReader.GetAsync(fields, from, to, request.UserId, request.SummaryTypes, request.TimelineKeys,
                               request.GroupKeys, null, request.IncludeDrafts ? ActivityStatusFilter.Any : ActivityStatusFilter.ExcludeDrafts,
                               cancellationToken).ConfigureAwait(false))
            {
                // Screenshots are assigned by ordinal comparison of the time strings, with the
                // start inclusive and the end exclusive. With slices 09:00–09:30 and 09:30–10:00,
                // a screenshot at 09:30 lands in the second.
                var block = new CombinedActivityBlockModel(slice.StartTime, slice.EndTime, slice.Activities.ToArray(), screenshots
                    .Where(s => string.CompareOrdinal(s.Time, slice.StartTime) >= 0 && string.CompareOrdinal(s.Time, slice.EndTime) < 0).ToArray());
                // The filter sees the block before projection, with all its activities and
                // screenshots.
                if (matches != null && !matches(block))
                {
                    continue;
                }

                // Projection can yield null for an activity, which OfType drops. Distinct then
                // folds activities that became equal once cut down to the requested fields.
                var activities = block.Activities.Select(tables.Project).OfType<ActivityModel>().Distinct().ToArray();
                // Where activity details are requested, a block left with no activity is skipped.
                // Without them, blocks are kept even with no activities, so their time ranges
                // still show.
                if (tables.HasActivityDetails && activities.Length == 0)
                {
                    continue;
                }

                // Merge only where the previous block ends exactly where this one starts and both
                // hold the same projected activities in the same order. A gap or any difference
                // starts a new block.
                if (blocks.Count > 0 && blocks[^1].EndTime == block.StartTime && blocks[^1].Activities.SequenceEqual(activities))
                {
                    // The merged block keeps the earlier start and takes this block's end, and the
                    // screenshots are appended in order.
                    blocks[^1] = blocks[^1] with { EndTime = block.EndTime, Screenshots = [.. blocks[^1].Screenshots, .. block.Screenshots] };
                }
                else
                {
                    // The stored block holds the projected activities, which is what the next
                    // comparison uses.
                    blocks.Add(block with { Activities = activities });
                }
            }

            return CreateResponse(blocks, request.MaxRowCount, tables, screenshotColumns, names.Contains(EnvironmentField));
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too and is reported like any other error.
            logger.LogError(ex, "Error getting combined activities");
            return new GetCombinedActivitiesForMcpResponse(Notes: ex.Message);
        }
    }

    /// <summary>
    /// The screenshots of the current user's devices in the time range; none where another user's data is read.
    /// </summary>
    private async Task<ScreenshotModel[]> ReadScreenshotsAsync(int? userId, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        // The screenshot store is queried with the current user's id, never the requested one.
        var currentUserId = userAccessor.User.UserId;
        // A request for another user yields no screenshots, and a null user id means the current
        // user.
        if (userId is { } id && id != currentUserId)
        {
            return [];
        }

        var screenshots = new List<ScreenshotModel>();
        // Each document gives an environment id, whose capture files in the range are fetched and
        // tagged with that id.
        foreach (var document in await screenshotsDatabase.GetByUserAsync(currentUserId.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false))
        {
            // The range times are marked as local before becoming offsets, so the offsets use the
            // machine's local offset.
            var files = await screenshotsUiService.GetCaptureFilesAsync(document.EnvironmentId, new DateTimeOffset(DateTime.SpecifyKind(from, DateTimeKind.Local)),
                new DateTimeOffset(DateTime.SpecifyKind(to, DateTimeKind.Local)), cancellationToken).ConfigureAwait(false);
            screenshots.AddRange(files.Select(f => ScreenshotModel.Create(f.File, f.Size, document.EnvironmentId)));
        }

        // Ordinal ordering by time string, matching the ordinal comparison that assigns
        // screenshots to slices.
        return screenshots.OrderBy(s => s.Time, StringComparer.Ordinal).ToArray();
    }

    private static GetCombinedActivitiesForMcpResponse CreateResponse(List<CombinedActivityBlockModel> blocks, int maxRowCount, CombinedActivityTables tables,
        string[] screenshotColumns, bool withEnvironments)
    {
        // Only the first maxRowCount blocks are shown, while the count of all blocks is kept for
        // the note.
        var rows = blocks.Take(maxRowCount).ToArray();
        // GetRef hands out refs as the combined activities table is built, so screenshots.Rows is
        // read only after that table.
        var screenshots = new McpRefTableBuilder<ScreenshotModel>();
        // The screenshotRefs column is present only where screenshot columns are requested.
        // activityRefs is null in every row when there are no activity details.
        var combinedActivities = McpTableFactory.Create(rows,
            screenshotColumns.Length > 0 ? ["startTime", "endTime", "activityRefs", "screenshotRefs"] : ["startTime", "endTime", "activityRefs"],
            new Dictionary<string, Func<CombinedActivityBlockModel, object?>>
            {
                { "startTime", block => block.StartTime },
                { "endTime", block => block.EndTime },
                { "activityRefs", block => tables.HasActivityDetails ? block.Activities.Select(tables.GetActivityRef).ToArray() : null },
                { "screenshotRefs", block => block.Screenshots.Select(screenshots.GetRef).ToArray() },
            });
        var activities = tables.HasActivityDetails ? tables.CreateActivities() : null;
        // Column order follows ScreenshotColumns, not the request, with environmentRef last where
        // environments are wanted. Column lookups ignore case.
        var screenshotsTable = screenshotColumns.Length == 0
            ? null
            : McpTableFactory.Create(screenshots.Rows, ["ref", .. screenshotColumns, .. withEnvironments ? new[] { "environmentRef" } : []],
                new Dictionary<string, Func<(int Ref, ScreenshotModel Item), object?>>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ref", row => row.Ref },
                    { "sequence", row => row.Item.Sequence },
                    { "time", row => row.Item.Time },
                    { "width", row => row.Item.Width },
                    { "height", row => row.Item.Height },
                    { "fileSize", row => row.Item.FileSize },
                    { "mimeType", row => row.Item.MimeType },
                    { "environmentRef", row => tables.GetEnvironmentRef(row.Item.EnvironmentId) },
                });

        // The truncation note wins over the empty note, and a full, non-empty result has no notes.
        // Environments are listed only where environment/id was requested.
        return new GetCombinedActivitiesForMcpResponse(
            Notes: rows.Length < blocks.Count ? $"Showing {rows.Length} of {blocks.Count} combined activities." :
            blocks.Count == 0 ? "No activities in the time range." : null,
            CombinedActivities: combinedActivities,
            Activities: activities,
            Timelines: tables.CreateTimelines(),
            Groups: tables.CreateGroups(),
            Screenshots: screenshotsTable,
            Environments: withEnvironments ? tables.CreateEnvironments() : null);
    }
}
