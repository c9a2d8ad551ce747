using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.DayStartShifting;

public static class DayStartShiftExtensions
{
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);

    /// <summary>
    /// The local time the day starts at.
    /// </summary>
    public static DateTimeSeconds RealDayStartTime(this DateOnly date, DayStartShift shift) => date.ToDateTime(TimeOnly.MinValue) + (TimeSpan)shift;

    /// <summary>
    /// The local time the day ends at: the start of the next day.
    /// </summary>
    public static DateTimeSeconds RealDayEndTime(this DateOnly date, DayStartShift shift) => date.AddDays(1).RealDayStartTime(shift);

    /// <summary>
    /// The day the local time belongs to.
    /// </summary>
    public static DateOnly AsStartDateOnly(this DateTime localTime, TimeSpan shift) => DateOnly.FromDateTime(localTime - shift);

    public static DateOnly AsStartDateOnly(this DateTimeOffset localTime, TimeSpan shift) => localTime.DateTime.AsStartDateOnly(shift);

    /// <summary>
    /// The seconds from midnight at which a span starting at the time of day starts within the shifted day, which runs
    /// from the shift to a day after it.
    /// </summary>
    public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpan timeOfDay, DayStartShift shift)
    {
        var time = timeOfDay < shift ? timeOfDay + Day : timeOfDay >= shift + Day ? timeOfDay - Day : timeOfDay;
        return (int)time.TotalSeconds;
    }

    /// <summary>
    /// The seconds from midnight at which a span ending at the time of day ends within the shifted day; an end at the
    /// day's start is the end of the day.
    /// </summary>
    public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpan timeOfDay, DayStartShift shift)
    {
        var time = timeOfDay <= shift ? timeOfDay + Day : timeOfDay > shift + Day ? timeOfDay - Day : timeOfDay;
        return (int)time.TotalSeconds;
    }
}
