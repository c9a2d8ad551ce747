/*
 * Merges a stream of combined activity slices, ordered by start time, into contiguous blocks whose
 * slices share the same set of timeline and group keys, yielding one grouped model per block. The
 * loop keeps the current block's start, end and key, and a tick total per application and document
 * pair. A block closes when the key changes, the next slice does not start exactly at the block's
 * end, or its start is in the caller's boundary set. Each closed block's totals are sorted into
 * items.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public static class CombinedActivityGroupingExtensions
{
    private const char GroupSeparator = '\u0001';
    private const char KeySeparator = '\u0002';
    private static readonly string ApplicationSummaryType = SummaryTypeModel.Application.ToString();

    public static async IAsyncEnumerable<GroupedActivityModel> GroupByApplicationOrWebsiteAsync(
        this IAsyncEnumerable<CombinedActivityModel> combinedActivities,
        IReadOnlySet<string>? blockBoundaries = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        string? blockStart = null;
        string? blockEnd = null;
        string? blockKey = null;
        string? previousStart = null;
        var accumulator = new Dictionary<ActivityPair, long>();

        await foreach (var combinedActivity in combinedActivities.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Start strings are compared ordinally; equal starts pass, but a start earlier than
            // the previous one throws.
            if (previousStart is not null &&
                string.Compare(combinedActivity.StartTime, previousStart, StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("The activities are not in chronological order.");

            previousStart = combinedActivity.StartTime;
            var currentKey = GetBlockKey(combinedActivity);

            // Extends only on exact string equality with the block end, so a gap or overlap
            // between slices, such as one ending 10:05 and the next starting 10:06, opens a new
            // block.
            if (blockKey is not null &&
            currentKey == blockKey &&
            string.Compare(combinedActivity.StartTime, blockEnd, StringComparison.Ordinal) == 0 &&
            blockBoundaries?.Contains(combinedActivity.StartTime) != true)
            {
                blockEnd = combinedActivity.EndTime;
            }
            else
            {
                // The finished block is yielded before the state is reset, and a fresh accumulator
                // keeps totals from carrying into the next block.
                if (blockKey is not null)
                    yield return BuildBlock(blockStart!, blockEnd!, accumulator);

                blockStart = combinedActivity.StartTime;
                blockKey = currentKey;
                accumulator = [];
                blockEnd = combinedActivity.EndTime;
            }

            // A slice's full duration is credited to every pair it yields, so a slice with two
            // documents adds its time to both.
            var duration = McpDateTimeFormatter.Parse(combinedActivity.EndTime) -
                           McpDateTimeFormatter.Parse(combinedActivity.StartTime);
            var ticks = duration.Ticks;

            foreach (var pair in EnumeratePairs(combinedActivity))
            {
                if (accumulator.TryGetValue(pair, out var existing))
                    accumulator[pair] = existing + ticks;
                else
                    accumulator[pair] = ticks;
            }
        }

        // Flushes the last open block; empty input yields nothing.
        if (blockKey is not null)
            yield return BuildBlock(blockStart!, blockEnd!, accumulator);
    }

    private static IEnumerable<ActivityPair> EnumeratePairs(CombinedActivityModel slice)
    {
        // Only the first application activity is paired; a slice with neither application nor
        // documents adds no time but can still extend a block.
        var application = slice.Activities.FirstOrDefault(IsApplication);
        var documents = slice.Activities.Where(IsDocument).ToList();

        if (documents.Count == 0)
        {
            if (application is not null)
                yield return new ActivityPair(application, null);
        }
        else
        {
            foreach (var document in documents)
                yield return new ActivityPair(application!, document);
        }
    }

    /// <summary>
    /// Items are ordered by document summary type, timeline key and group key, then by longest
    /// duration, then by application and document name.
    /// </summary>
    private static GroupedActivityModel BuildBlock(
        string startTime,
        string endTime,
        Dictionary<ActivityPair, long> accumulator) =>
        new(startTime, endTime,
            accumulator
                .Select(kv => new GroupedActivityItemModel(
                    kv.Key.Application,
                    kv.Key.Document,
                    TimeSpan.FromTicks(kv.Value)))
                .OrderBy(a => a.Document?.Group?.SummaryType)
                .ThenBy(a => a.Document?.Timeline?.Key)
                .ThenBy(a => a.Document?.Group?.Key)
                .ThenByDescending(a => a.Duration)
                .ThenBy(a => a.Application?.Name)
                .ThenBy(a => a.Document?.Name)
                .ToReadOnlyEquatableList());

    private static bool IsApplication(ActivityModel activity) =>
        string.Equals(activity.Group?.SummaryType, ApplicationSummaryType, StringComparison.Ordinal);

    private static bool IsDocument(ActivityModel activity) =>
        !IsApplication(activity) && activity.Group is not null;

    /// <summary>
    /// Sorting the per-activity keys makes the block key independent of activity order, and null
    /// keys become empty text.
    /// </summary>
    private static string GetBlockKey(CombinedActivityModel slice) =>
        string.Join(GroupSeparator,
            slice.Activities
                .Select(a => $"{a.Timeline?.Key}{KeySeparator}{a.Group?.Key}")
                .OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Used as a dictionary key, so its record equality decides which slices share a running total.
    /// </summary>
    private record ActivityPair(
        ActivityModel Application,
        ActivityModel? Document);
}
