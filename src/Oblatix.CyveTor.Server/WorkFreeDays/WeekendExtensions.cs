namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// Whether a date falls on a weekend: a Saturday or a Sunday.
/// </summary>
public static class WeekendExtensions
{
    public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
}
