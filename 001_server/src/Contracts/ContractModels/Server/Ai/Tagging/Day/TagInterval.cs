/*
 * A tagged time interval, with a lookup that picks the tag covering a span.
 */
namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public record TagInterval(string Tag, string Notes, DateTime StartTime, DateTime EndTime, bool IsDraft = false)
{
    /// <summary>
    /// Returns the tag with the largest overlap, where the earliest wins ties, only if that overlap
    /// covers at least half the span. E.g. 10:00–11:00 against a tag from 10:20 to 12:00 overlaps
    /// 40 min and qualifies.
    /// </summary>
    public static TagInterval? Assigned(DateTime start, DateTime end, IReadOnlyList<TagInterval> tags)
    {
        TagInterval? best = null;
        var bestOverlap = 0.0;
        foreach (var tag in tags)
        {
            var lo = start > tag.StartTime ? start : tag.StartTime;
            var hi = end < tag.EndTime ? end : tag.EndTime;
            var overlap = (hi - lo).TotalSeconds;
            if (overlap > bestOverlap)
            {
                best = tag;
                bestOverlap = overlap;
            }
        }

        return bestOverlap >= (end - start).TotalSeconds / 2d ? best : null;
    }
}
