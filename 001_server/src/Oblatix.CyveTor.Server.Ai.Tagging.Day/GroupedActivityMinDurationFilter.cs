/*
 * Drops blocks whose length does not exceed a minimum, hands their time to touching longer blocks,
 * then joins adjacent blocks that share the same set of timeline and group keys. Apply parses
 * bounds once, marks long blocks in isStar, and walks runs of short contiguous blocks to record
 * new bounds for their neighbours. It then rebuilds the kept blocks and passes them to
 * MergeAdjacentSameContextBlocks, which uses GetGroupSignature to decide what joins.
 */
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public static class GroupedActivityMinDurationFilter
{
    /// <summary>
    /// Placed between key pairs and between the two keys of a pair in the signature string.
    /// </summary>
    private const char GroupSeparator = '\u0001';
    private const char KeySeparator = '\u0002';

    public static IReadOnlyList<GroupedActivityModel> Apply(IReadOnlyList<GroupedActivityModel> blocks, int minDurationSeconds)
    {
        var n = blocks.Count;
        if (n == 0)
        {
            return blocks;
        }

        var start = new DateTime[n];
        var end = new DateTime[n];
        var isStar = new bool[n];
        for (var i = 0; i < n; i++)
        {
            start[i] = McpDateTimeFormatter.Parse(blocks[i].StartTime);
            end[i] = McpDateTimeFormatter.Parse(blocks[i].EndTime);
            // Strictly greater, so a block exactly minDurationSeconds long counts as short.
            isStar[i] = (end[i] - start[i]).TotalSeconds > minDurationSeconds;
        }

        // Each run of contiguous short blocks is dropped; its time goes to the adjacent
        // long blocks it touches, split at the midpoint when it touches one on both sides.
        var newStartByIndex = new Dictionary<int, DateTime>();
        var newEndByIndex = new Dictionary<int, DateTime>();

        var k = 0;
        while (k < n)
        {
            if (isStar[k])
            {
                k++;
                continue;
            }

            var windowStart = k;
            // A run ends at a long block or at a gap between bounds.
            while (k + 1 < n && !isStar[k + 1] && end[k] == start[k + 1])
            {
                k++;
            }

            var windowEnd = k;
            k++;

            var hasNeighbourBefore = windowStart > 0 && isStar[windowStart - 1] && end[windowStart - 1] == start[windowStart];
            var hasNeighbourAfter = windowEnd + 1 < n && isStar[windowEnd + 1] && end[windowEnd] == start[windowEnd + 1];
            // If neither side touches a long block, the run's time is not given to anyone.
            if (hasNeighbourBefore && hasNeighbourAfter)
            {
                // Example: a short run from 10:00 to 10:10 between two touching long blocks moves
                // the earlier block's end and the later block's start to 10:05.
                var midpoint = start[windowStart] + TimeSpan.FromTicks((end[windowEnd] - start[windowStart]).Ticks / 2);
                newEndByIndex[windowStart - 1] = midpoint;
                newStartByIndex[windowEnd + 1] = midpoint;
            }
            else if (hasNeighbourBefore)
            {
                newEndByIndex[windowStart - 1] = end[windowEnd];
            }
            else if (hasNeighbourAfter)
            {
                newStartByIndex[windowEnd + 1] = start[windowStart];
            }
        }

        var result = new List<GroupedActivityModel>();
        for (var i = 0; i < n; i++)
        {
            if (!isStar[i])
            {
                continue;
            }

            var block = blocks[i];
            // A long block can get a new start from one run and a new end from another.
            var s = newStartByIndex.TryGetValue(i, out var ns) ? ns : start[i];
            var e = newEndByIndex.TryGetValue(i, out var ne) ? ne : end[i];
            result.Add(block with
            {
                StartTime = McpDateTimeFormatter.Format((DateTime)(DateTimeSeconds)s),
                EndTime = McpDateTimeFormatter.Format((DateTime)(DateTimeSeconds)e),
            });
        }

        // Reassigning a run's time makes its neighbours meet, so they can merge here.
        return MergeAdjacentSameContextBlocks(result);
    }

    private static IReadOnlyList<GroupedActivityModel> MergeAdjacentSameContextBlocks(List<GroupedActivityModel> blocks)
    {
        if (blocks.Count < 2)
        {
            return blocks;
        }

        var result = new List<GroupedActivityModel>
        {
            blocks[0],
        };

        var prevSignature = GetGroupSignature(blocks[0]);
        for (var i = 1; i < blocks.Count; i++)
        {
            var current = blocks[i];
            var previous = result[^1];
            var signature = GetGroupSignature(current);

            // Bounds are matched as formatted strings, and the previous block may already be a
            // merge of earlier ones.
            if (signature == prevSignature && string.Equals(previous.EndTime, current.StartTime, StringComparison.Ordinal))
            {
                // Both blocks have the same key set, so the merged signature still equals
                // prevSignature.
                result[^1] = previous with
                {
                    EndTime = current.EndTime,
                    Items = Enumerable.Concat(previous.Items, current.Items).ToReadOnlyEquatableList(),
                };
            }
            else
            {
                result.Add(current);
            }

            prevSignature = signature;
        }

        return result;
    }

    private static string GetGroupSignature(GroupedActivityModel block)
    {
        // The signature is the sorted, distinct timeline-key and group-key pairs from every
        // application and document, so item order and repeats do not change it.
        var docKeys = block.Items
            .SelectMany(i => new[] { i.Application, i.Document })
            .Where(a => a is not null)
            .Select(a => $"{a!.Timeline?.Key}{KeySeparator}{a.Group?.Key}")
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        return string.Join(GroupSeparator, docKeys);
    }
}
