using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// When a timesheet email report is due: the times of its schedule, in the time zone given.
/// </summary>
public class Schedule(ScheduleFrequency frequency, TimeOnly timeOfDay, DayOfWeek dayOfWeek, int dayOfMonth, int month)
{
    public static Schedule CreateFromSettings(TimesheetEmailReportScheduleSettings settings) => new(
        Enum.Parse<ScheduleFrequency>(settings.Frequency, true),
        settings.TimeOfDay,
        settings.DayOfWeek ?? DayOfWeek.Monday,
        settings.DayOfMonth ?? 1,
        settings.Month ?? 1);

    /// <summary>
    /// The UTC time the report is due after <paramref name="lastUtcTime"/>: the latest scheduled time up to
    /// <paramref name="utcNow"/> (one report for times missed), else the next one after it.
    /// </summary>
    public DateTime GetNextScheduledUtcTime(DateTimeSeconds lastUtcTime, DateTimeSeconds utcNow, TimeZoneInfo timeZone)
    {
        DateTime? latestDue = null;
        for (var local = Next(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(lastUtcTime.Value, DateTimeKind.Utc), timeZone));; local = Next(local))
        {
            var utc = TimeZoneInfo.ConvertTimeToUtc(timeZone.IsInvalidTime(local) ? local.AddHours(1) : local, timeZone);
            if (utc > utcNow.Value)
            {
                return latestDue ?? utc;
            }

            latestDue = utc;
        }
    }

    private DateTime Next(DateTime after)
    {
        var date = DateOnly.FromDateTime(after);
        var candidate = At(frequency switch
        {
            ScheduleFrequency.Weekly => date.AddDays(((int)dayOfWeek - (int)date.DayOfWeek + 7) % 7),
            ScheduleFrequency.Monthly => DayOfMonth(date.Year, date.Month),
            ScheduleFrequency.Yearly => DayOfMonth(date.Year, month),
            _ => date
        });
        return candidate > after ? candidate : At(frequency switch
        {
            ScheduleFrequency.Weekly => DateOnly.FromDateTime(candidate).AddDays(7),
            ScheduleFrequency.Monthly => DayOfMonth(date.AddMonths(1).Year, date.AddMonths(1).Month),
            ScheduleFrequency.Yearly => DayOfMonth(date.Year + 1, month),
            _ => date.AddDays(1)
        });
    }

    private DateOnly DayOfMonth(int year, int monthOfYear) => new(year, monthOfYear, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, monthOfYear)));

    private DateTime At(DateOnly date) => date.ToDateTime(timeOfDay);
}
