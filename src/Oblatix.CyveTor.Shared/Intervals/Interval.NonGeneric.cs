namespace Oblatix.CyveTor.Shared.Intervals;

/// <summary>
/// Creates intervals.
/// </summary>
public static class Interval
{
    /// <summary>
    /// The days from <paramref name="from"/> to <paramref name="to"/>, both included.
    /// </summary>
    public static Interval<DateOnly> Create(DateOnly from, DateOnly to) => new(from, to.AddDays(1));
}
