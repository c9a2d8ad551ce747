using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// Counts the work days of a span of days: the additional work days and the weekdays that are not work-free.
/// </summary>
public static class WorkDayIntervalExtensions
{
    public static int WorkDays(this Interval<DateOnly> days, IReadOnlySet<DateOnly> workFreeDays, IReadOnlySet<DateOnly> additionalWorkDays)
    {
        var count = 0;
        for (var date = days.Start; date < days.End; date = date.AddDays(1))
        {
            if (additionalWorkDays.Contains(date) || !date.IsWeekend() && !workFreeDays.Contains(date))
            {
                count++;
            }
        }

        return count;
    }
}
