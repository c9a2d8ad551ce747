using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools;

/// <summary>
/// The time buckets that summary tools group durations by: hours, or days (shifted by the day start shift), weeks
/// (from the first day of the week), months and years of such days.
/// </summary>
public static class McpTimeBuckets
{
    /// <summary>
    /// Cuts a local time interval at the bucket boundaries; each part with the start of its bucket (the interval's own
    /// start where there is no grouping).
    /// </summary>
    public static IEnumerable<(DateTime Bucket, DateTime Start, DateTime End)> Split(DateTime start, DateTime end,
        CombinedActivitySummaryGroupByTime? groupByTime, TimeSpan dayStartShift, DayOfWeek firstDayOfWeek)
    {
        if (groupByTime is not { } kind)
        {
            yield return (start, start, end);
            yield break;
        }

        while (start < end)
        {
            var bucket = GetStart(start, kind, dayStartShift, firstDayOfWeek);
            var next = kind switch
            {
                CombinedActivitySummaryGroupByTime.Hour => bucket.AddHours(1),
                CombinedActivitySummaryGroupByTime.Day => bucket.AddDays(1),
                CombinedActivitySummaryGroupByTime.Week => bucket.AddDays(7),
                CombinedActivitySummaryGroupByTime.Month => bucket.AddMonths(1),
                _ => bucket.AddYears(1)
            };
            var partEnd = next < end ? next : end;
            yield return (bucket, start, partEnd);
            start = partEnd;
        }
    }

    private static DateTime GetStart(DateTime time, CombinedActivitySummaryGroupByTime kind, TimeSpan dayStartShift, DayOfWeek firstDayOfWeek)
    {
        if (kind == CombinedActivitySummaryGroupByTime.Hour)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, time.Kind);
        }

        var day = time.AsStartDateOnly(dayStartShift);
        day = kind switch
        {
            CombinedActivitySummaryGroupByTime.Week => day.AddDays(-(((int)day.DayOfWeek - (int)firstDayOfWeek + 7) % 7)),
            CombinedActivitySummaryGroupByTime.Month => new DateOnly(day.Year, day.Month, 1),
            CombinedActivitySummaryGroupByTime.Year => new DateOnly(day.Year, 1, 1),
            _ => day
        };
        return day.ToDateTime(TimeOnly.MinValue) + dayStartShift;
    }
}
