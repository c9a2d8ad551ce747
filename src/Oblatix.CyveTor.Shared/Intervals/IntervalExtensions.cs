namespace Oblatix.CyveTor.Shared.Intervals;

/// <summary>
/// Set operations on intervals.
/// </summary>
public static class IntervalExtensions
{
    /// <summary>
    /// The intervals merged where they overlap or touch: sorted, disjoint, without empty ones.
    /// </summary>
    public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
    {
        Interval<T>? current = null;
        foreach (var interval in intervals.Where(i => !i.IsEmpty).OrderBy(i => i.Start))
        {
            if (current is { } c && interval.Start.CompareTo(c.End) <= 0)
            {
                current = c with { End = Max(c.End, interval.End) };
                continue;
            }

            if (current is { } done)
            {
                yield return done;
            }

            current = interval;
        }

        if (current is { } last)
        {
            yield return last;
        }
    }

    /// <summary>
    /// The parts of the intervals that none of <paramref name="subtracted"/> covers, joined.
    /// </summary>
    public static IEnumerable<Interval<T>> SubtractIntervals<T>(this IEnumerable<Interval<T>> intervals, IEnumerable<Interval<T>> subtracted)
        where T : IComparable<T>
    {
        var holes = subtracted.JoinIntervals().ToArray();
        foreach (var interval in intervals.JoinIntervals())
        {
            var start = interval.Start;
            foreach (var hole in holes.Where(h => h.End.CompareTo(interval.Start) > 0 && h.Start.CompareTo(interval.End) < 0))
            {
                if (hole.Start.CompareTo(start) > 0)
                {
                    yield return new Interval<T>(start, hole.Start);
                }

                start = Max(start, hole.End);
            }

            if (interval.End.CompareTo(start) > 0)
            {
                yield return new Interval<T>(start, interval.End);
            }
        }
    }

    /// <summary>
    /// The parts of the intervals that <paramref name="other"/> covers too, joined.
    /// </summary>
    public static IEnumerable<Interval<T>> IntersectIntervals<T>(this IEnumerable<Interval<T>> intervals, IEnumerable<Interval<T>> other)
        where T : IComparable<T>
    {
        var joined = intervals.JoinIntervals().ToArray();
        return joined.SubtractIntervals(joined.SubtractIntervals(other));
    }

    private static T Max<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) >= 0 ? a : b;
}
