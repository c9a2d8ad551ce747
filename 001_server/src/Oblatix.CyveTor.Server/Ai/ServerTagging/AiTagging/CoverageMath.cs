using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>A time span from <see cref="Start"/> to <see cref="End"/>.</summary>
public readonly record struct Interval(DateTime Start, DateTime End);

/// <summary>
/// Thin adapter over the shared <see cref="IntervalExtensions"/> so the AI-tagging code
/// keeps a stable interval vocabulary while the merge/subtraction itself is done by
/// the shared interval library.
/// </summary>
public static class CoverageMath
{
    /// <summary>Merges overlapping or touching intervals into a sorted disjoint list.</summary>
    public static List<Interval> Merge(IEnumerable<Interval> intervals) =>
        intervals.Select(ToShared).JoinIntervals().Select(FromShared).ToList();

    /// <summary>Parts of <paramref name="active"/> (merged) not covered by <paramref name="covered"/>.</summary>
    public static List<Interval> Gaps(IEnumerable<Interval> active, IEnumerable<Interval> covered) =>
        active.Select(ToShared).JoinIntervals()
            .SubtractIntervals(covered.Select(ToShared))
            .Select(FromShared)
            .ToList();

    /// <summary>
    /// Both conversions copy Start and End as given. Merge and Gaps therefore return the shared
    /// library's result with only the type changed. Example for Gaps: active 9:00–12:00, covered
    /// 10:00–11:00 gives 9:00–10:00 and 11:00–12:00.
    /// </summary>
    private static Interval<DateTime> ToShared(Interval interval) => new(interval.Start, interval.End);

    private static Interval FromShared(Interval<DateTime> interval) => new(interval.Start, interval.End);
}
