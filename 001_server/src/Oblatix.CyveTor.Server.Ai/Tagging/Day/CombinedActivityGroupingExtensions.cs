/*
 * Groups a stream of combined activity slices into contiguous blocks and sums the time spent on
 * each application/document pair within each block. The main method keeps the current block's
 * start, end, key and per-pair tick totals as it iterates. It emits a block through BuildBlock
 * whenever a slice cannot extend the block, and once more at the end of the stream. The key comes
 * from GetBlockKey and the pairs come from EnumeratePairs.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public static class CombinedActivityGroupingExtensions
{
    private static readonly string ApplicationSummaryType = SummaryTypeModel.Application.ToString();
    /// <summary>
    /// Control characters keep joined segments apart, so timeline and group keys that are ordinary
    /// text are not mistaken for one another.
    /// </summary>
    private const char GroupSeparator = '\u0001';
    private const char KeySeparator = '\u0002';

    /// <summary>
    /// Streams combined activity slices one block at a time, grouping overlapping duration across all
    /// document/application pairs within a block. A new block starts whenever the combination of
    /// applications and documents present in the slice differs from the preceding block, when a gap
    /// between activities separates them, or when the slice's start time matches a provided boundary
    /// (e.g. a previous analysis's exact block window). The emitted blocks reflect the actual activity
    /// bounds, not an artificial daily cut-off.
    /// </summary>
    public static async IAsyncEnumerable<GroupedActivityModel> GroupByApplicationOrWebsiteAsync(
        this IAsyncEnumerable<CombinedActivityModel> combinedActivities,
        IReadOnlySet<string>? blockBoundaries = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        string? blockStart = null;
        string? blockEnd = null;
        string? blockKey = null;
        string? lastEndTime = null;
        var durationTicksByPair = new Dictionary<ActivityPair, long>();
        await foreach (var combinedActivity in combinedActivities.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Start times are compared as ordinal strings and must never decrease, so a slice that
            // starts earlier than the previous one throws.
            if (lastEndTime != null && StringComparer.Ordinal.Compare(combinedActivity.StartTime, lastEndTime) < 0)
                throw new InvalidOperationException("The activities are not in chronological order.");
            lastEndTime = combinedActivity.StartTime;
            var key = GetBlockKey(combinedActivity);
            // A slice continues the block only if its key matches, it starts exactly where the
            // block ended, and its start is not a boundary. For example, after a block ending at
            // "10:05", a slice with the same key starting at "10:05" extends it, while one
            // starting at "10:06" opens a new block.
            var sameBlock = blockKey != null
                         && key == blockKey
                         && StringComparer.Ordinal.Compare(combinedActivity.StartTime, blockEnd) == 0
                         && blockBoundaries?.Contains(combinedActivity.StartTime) != true;
            if (!sameBlock)
            {
                // The first slice has no previous block, so nothing is emitted for it.
                if (blockKey != null)
                    yield return BuildBlock(blockStart!, blockEnd!, durationTicksByPair);
                blockStart = combinedActivity.StartTime;
                blockKey = key;
                // A new dictionary is created rather than clearing the old one, so the totals
                // already passed to BuildBlock are not modified afterwards.
                durationTicksByPair = [];
            }
            blockEnd = combinedActivity.EndTime;
            // Each pair in the slice receives the full slice duration. A five-minute slice with
            // one application and two documents therefore adds five minutes to each of the two
            // pairs.
            var duration = McpDateTimeFormatter.Parse(combinedActivity.EndTime) - McpDateTimeFormatter.Parse(combinedActivity.StartTime);
            var ticks = duration.Ticks;
            foreach (var pair in EnumeratePairs(combinedActivity))
            {
                if (durationTicksByPair.TryGetValue(pair, out var existing))
                    durationTicksByPair[pair] = existing + ticks;
                else
                    durationTicksByPair[pair] = ticks;
            }
        }
        // This emits the final open block; an empty input stream yields no blocks.
        if (blockKey != null)
            yield return BuildBlock(blockStart!, blockEnd!, durationTicksByPair);
    }

    private static IEnumerable<ActivityPair> EnumeratePairs(CombinedActivityModel slice)
    {
        // Only the first application is used. Each document is paired with it, possibly with a
        // null application, and a slice with neither an application nor documents contributes
        // nothing.
        var application = slice.Activities.FirstOrDefault(IsApplication);
        var documents = slice.Activities.Where(IsDocument).ToList();
        if (documents.Count == 0)
        {
            if (application != null)
                yield return new ActivityPair(application, null);
        }
        else
        {
            foreach (var document in documents)
                yield return new ActivityPair(application, document);
        }
    }

    private static GroupedActivityModel BuildBlock(string startTime, string endTime, Dictionary<ActivityPair, long> durationTicksByPair)
    {
        // Items are ordered by document summary type, timeline and group, then by longest
        // duration, then by name.
        var items = durationTicksByPair
            .Select(kvp => new GroupedActivityItemModel(kvp.Key.Application, kvp.Key.Document, TimeSpan.FromTicks(kvp.Value)))
            .OrderBy(i => i.Document?.Group?.SummaryType)
            .ThenBy(i => i.Document?.Timeline?.Key)
            .ThenBy(i => i.Document?.Group?.Key)
            .ThenByDescending(i => i.Duration)
            .ThenBy(i => i.Application?.Name)
            .ThenBy(i => i.Document?.Name);
        return new GroupedActivityModel(startTime, endTime, items.ToReadOnlyEquatableList());
    }

    private static bool IsApplication(ActivityModel activity) =>
        string.Equals(activity.Group?.SummaryType, ApplicationSummaryType, StringComparison.Ordinal);

    private static bool IsDocument(ActivityModel activity) =>
        !IsApplication(activity) && activity.Group != null;

    /// <summary>
    /// Sorting makes the key independent of activity order. Only timeline and group keys are used,
    /// so differences in names do not split a block.
    /// </summary>
    private static string GetBlockKey(CombinedActivityModel combinedActivity) =>
        string.Join(
            GroupSeparator,
            combinedActivity.Activities
                .Select(a => $"{a.Timeline?.Key}{KeySeparator}{a.Group?.Key}")
                .OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Record value equality lets equal application/document combinations share one dictionary
    /// entry.
    /// </summary>
    private record ActivityPair(ActivityModel? Application, ActivityModel? Document);
}
