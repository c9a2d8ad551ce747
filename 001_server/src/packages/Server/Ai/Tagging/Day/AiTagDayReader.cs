/*
 * Turns combined activity slices for a time range into an AiTagDay made of per-slice windows, tag
 * intervals and grouped activity blocks. GetDayAsync loads the slices and the device order, then
 * hands off to FromSlicesAsync, which can also be called directly with slices that are already
 * loaded. Windows and blocks are built from slices with tag activities removed and only one device
 * kept per slice, while tag intervals are built from the unfiltered slices. Start and end times of
 * confirmed tags become grouping boundaries, and short blocks are then pruned based on where they
 * sit relative to those tags.
 */
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public class AiTagDayReader(CombinedActivityReader combinedActivityReader, DeviceOrderReader deviceOrderReader)
{
    /// <summary>
    /// Blocks shorter than this many seconds are candidates for removal in FilterShortBlocks.
    /// </summary>
    internal const int MinBlockDurationSeconds = 60;

    /// <summary>
    /// Includes Tag, so tag activities are requested only when readTags is true.
    /// </summary>
    private static readonly SummaryTypeModel[] DaySummaryTypes =
    [
        SummaryTypeModel.Application,
        SummaryTypeModel.Document,
        SummaryTypeModel.WebSite,
        SummaryTypeModel.Tag
    ];

    private static readonly SummaryTypeModel[] ActivitySummaryTypes =
    [
        SummaryTypeModel.Application,
        SummaryTypeModel.Document,
        SummaryTypeModel.WebSite
    ];

    private static readonly FieldToInclude[] DayFields =
        [new("activity/gitRepository"), new("activity/gitBranch"), new("activity/virtualDesktop"), new("activity/workplace")];

    /// <summary>
    /// Fields kept when projecting blocks, matched case-insensitively.
    /// </summary>
    private static readonly IReadOnlySet<string> BlockFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "group/name", "activity/name", "activity/gitRepository", "activity/gitBranch",
        AiTagGroupedActivitiesRequestFields.GroupCategory, AiTagGroupedActivitiesRequestFields.GroupProductivity
    };

    /// <summary>
    /// Cached once so ToWindow compares SummaryType strings ordinally without calling ToString per
    /// activity.
    /// </summary>
    private static readonly string ApplicationSummaryType = SummaryTypeModel.Application.ToString();
    private static readonly string DocumentSummaryType    = SummaryTypeModel.Document.ToString();
    private static readonly string WebSiteSummaryType     = SummaryTypeModel.WebSite.ToString();

    public async Task<AiTagDay> GetDayAsync(DateTime fromTime, DateTime toTime,
        ResolvedClassifications classifications, int? userId = null, bool readTags = true, CancellationToken cancellationToken = default)
    {
        // With readTags false the Tag summary type is not requested.
        var slices = await combinedActivityReader.GetAsync(
            DayFields,
            fromTime,
            toTime,
            userId: userId,
            summaryTypes: readTags ? DaySummaryTypes : ActivitySummaryTypes,
            cancellationToken: cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);

        var order = await deviceOrderReader.GetDeviceOrderAsync(userId, cancellationToken).ConfigureAwait(false);
        return await FromSlicesAsync(slices, classifications, order, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<AiTagDay> FromSlicesAsync(IReadOnlyList<CombinedActivityModel> slices,
        ResolvedClassifications classifications, IReadOnlyList<string> deviceOrder,
        CancellationToken cancellationToken = default)
    {
        // Maps each environment id to its first position in the order, ignoring case; DistinctBy
        // keeps the earliest duplicate so ToDictionary does not throw, e.g. ["A","b","a"] gives
        // A→0, b→1.
        var rankByEnvironmentId = deviceOrder
            .Select((environmentId, rank) => (environmentId, rank))
            .DistinctBy(x => x.environmentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.environmentId, x => x.rank, StringComparer.OrdinalIgnoreCase);

        // Slices left with no activities after tag removal and device selection are dropped, so
        // they produce neither windows nor blocks.
        var slicesWithoutTags = slices
            .Select(s => s with
            {
                Activities = SelectDevice(s.Activities.Where(a => a.IsTag() == false), rankByEnvironmentId).ToReadOnlyEquatableList()
            })
            .Where(s => s.Activities.Count > 0)
            .ToList();

        var windows = slicesWithoutTags.Select(s => ToWindow(s, classifications)).ToList();
        // Uses the original slices because tag activities were stripped from slicesWithoutTags.
        var tags = TagIntervals(slices);

        var confirmed = tags.Where(t => t.IsDraft == false).ToList();

        // Boundaries are formatted with McpDateTimeFormatter and compared ordinally, so they must
        // match the grouped activity time strings exactly.
        var boundaries = confirmed
            .SelectMany(t => new[] { t.StartTime, t.EndTime })
            .Select(t => McpDateTimeFormatter.Format((DateTime)(DateTimeSeconds)t))
            .ToHashSet(StringComparer.Ordinal);

        var grouped = await slicesWithoutTags.ToAsyncEnumerable()
            .GroupByApplicationOrWebsiteAsync(boundaries, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);

        // int.MaxValue is passed to ProjectBlocks as the last argument.
        var blocks = GroupedActivityProjection.ProjectBlocks(
            FilterShortBlocks(grouped, confirmed), BlockFields, classifications, int.MaxValue);
        return new AiTagDay(windows, tags, confirmed, blocks);
    }

    private static IEnumerable<ActivityModel> SelectDevice(IEnumerable<ActivityModel> activities, Dictionary<string, int> rankByEnvironmentId)
    {
        // Activities are grouped by environment id, and groups whose id is not in the device order
        // are discarded. The lowest-ranked group wins, and a null id ranks last, e.g. devices
        // ranked 2 and 0 keep rank 0. MinBy returns null when no group remains, which yields an
        // empty sequence.
        return activities
            .GroupBy(a => a.Timeline?.EnvironmentId, StringComparer.OrdinalIgnoreCase)
            .Where(device => device.Key is null || rankByEnvironmentId.ContainsKey(device.Key))
            .MinBy(device => device.Key is null ? int.MaxValue : rankByEnvironmentId[device.Key])
            ?? Enumerable.Empty<ActivityModel>();
    }

    private static IReadOnlyList<GroupedActivityModel> FilterShortBlocks(
        IReadOnlyList<GroupedActivityModel> blocks, IReadOnlyList<TagInterval> confirmed)
    {
        // Consecutive blocks assigned to the same tag interval (or to none) are collected into one
        // run.
        var ranges = new List<(TagInterval? Interval, List<GroupedActivityModel> Block)>();
        foreach (var block in blocks)
        {
            var interval = TagInterval.Assigned(Start(block), End(block), confirmed);
            // Runs are split on reference identity, so two equal but distinct interval instances
            // start separate runs.
            if (ranges.Count == 0 || !ReferenceEquals(ranges[^1].Interval, interval))
                ranges.Add((interval, []));
            ranges[^1].Block.Add(block);
        }

        var result = new List<GroupedActivityModel>();
        for (var i = 0; i < ranges.Count; i++)
        {
            var (interval, block) = ranges[i];
            var longEnough = GroupedActivityMinDurationFilter.Apply(block, MinBlockDurationSeconds);

            // Runs inside a tag keep only their long-enough blocks; a run outside any tag that has
            // any long-enough block keeps just those.
            if (longEnough.Count > 0 || interval is not null)
            {
                result.AddRange(longEnough);
                continue;
            }

            var start = Start(block[0]);
            var end = End(block[^1]);
            // A default tuple has a null Interval, so a missing neighbour counts as unattached.
            var intervalBefore = i > 0 ? ranges[i - 1] : default;
            var attachedBefore = intervalBefore.Interval is not null && End(intervalBefore.Block[^1]) == start;
            var intervalAfter = i + 1 < ranges.Count ? ranges[i + 1] : default;
            var attachedAfter = intervalAfter.Interval is not null && Start(intervalAfter.Block[0]) == end;

            // An untagged run with no long block survives if its total span reaches the minimum or
            // it touches no tagged run. For example, 10:00:00–10:00:40 right after a tag ending at
            // 10:00:00 is dropped, but kept if no tagged run adjoins it.
            if ((end - start).TotalSeconds >= MinBlockDurationSeconds || !(attachedBefore || attachedAfter))
                result.AddRange(block);
        }

        return result;
    }

    private static DateTime Start(GroupedActivityModel block) => McpDateTimeFormatter.Parse(block.StartTime);

    private static DateTime End(GroupedActivityModel block) => McpDateTimeFormatter.Parse(block.EndTime);

    private static List<TagInterval> TagIntervals(IReadOnlyList<CombinedActivityModel> slices)
    {
        var tags = new List<TagInterval>();
        // Maps a tag activity to its interval index, but only for tags seen in the immediately
        // preceding slice.
        var openTags = new Dictionary<ActivityModel, int>();
        foreach (var slice in slices)
        {
            var start = McpDateTimeFormatter.Parse(slice.StartTime);
            var end = McpDateTimeFormatter.Parse(slice.EndTime);
            var nextOpenTags = new Dictionary<ActivityModel, int>();
            var activeTags = slice.Activities.Where(a => a.IsTag());
            foreach (var tag in activeTags)
            {
                var tagName = tag.Group?.Name;
                if (tagName is null || tagName.Length == 0)
                    continue;
                // Extends an interval only when the same tag appeared in the previous slice and
                // the interval ends exactly at this slice's start. Example: slices 9:00–9:05 and
                // 9:05–9:10 give one interval 9:00–9:10; any gap starts a new interval.
                if (openTags.TryGetValue(tag, out var index) && tags[index].EndTime == start)
                {
                    tags[index] = tags[index] with { EndTime = end };
                }
                else
                {
                    index = tags.Count;
                    // Draft status is detected by comparing the status string with the enum member
                    // name.
                    tags.Add(new TagInterval(tagName, tag.Notes, start, end, IsDraft: tag.Status == nameof(Oblatix.CyveTor.Shared.Tagging.TagActivityStatus.Draft)));
                }

                nextOpenTags[tag] = index;
            }

            // Tags missing from this slice are forgotten, so a reappearance later opens a new
            // interval.
            openTags = nextOpenTags;
        }

        return tags;
    }

    private static AiTagWindow ToWindow(CombinedActivityModel slice, ResolvedClassifications classifications)
    {
        // The page is the first Document or WebSite activity; the application is the first
        // Application activity.
        var application = slice.Activities.FirstOrDefault(a => string.Equals(a.Group?.SummaryType, ApplicationSummaryType, StringComparison.Ordinal));
        var page = slice.Activities.FirstOrDefault(a => string.Equals(a.Group?.SummaryType, DocumentSummaryType, StringComparison.Ordinal) ||
                                                        string.Equals(a.Group?.SummaryType, WebSiteSummaryType, StringComparison.Ordinal));
        var isWebsite = page is not null && string.Equals(page.Group?.SummaryType, WebSiteSummaryType, StringComparison.Ordinal);
        var classification = classifications.Resolve(page);
        // The page classification wins, and the application's is used only when the page resolves
        // to None.
        if (classification == GroupClassification.None)
            classification = classifications.Resolve(application);

        return new AiTagWindow(
            McpDateTimeFormatter.Parse(slice.StartTime),
            McpDateTimeFormatter.Parse(slice.EndTime),
            application?.Group?.Name,
            application?.Group?.Key,
            application?.Name,
            page?.Group?.Name,
            page?.Group?.Key,
            page?.Name,
            IsWebSite: isWebsite,
            GitRepository: page?.GitRepository ?? application?.GitRepository,
            GitBranch: page?.GitBranch ?? application?.GitBranch,
            VirtualDesktop: page?.VirtualDesktop ?? application?.VirtualDesktop,
            Workplace: page?.Workplace ?? application?.Workplace,
            Category: classification.Category,
            Productivity: classification.Productivity);
    }
}
