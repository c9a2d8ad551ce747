using System.Globalization;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

/// <summary>
/// The days of the week and the hours of the day a report counts, as the report requests give them: the days as
/// comma-separated numbers (0 Sunday … 6 Saturday), the hours as "from-to" in whole hours (such as 8-17); empty
/// counts every day or every hour.
/// </summary>
public record ReportTimeFilter(IReadOnlySet<DayOfWeek> Days, int FromHour, int ToHour)
{
    public static ReportTimeFilter Parse(string? daysOfWeek, string? hoursOfDay)
    {
        var days = string.IsNullOrWhiteSpace(daysOfWeek)
            ? Enum.GetValues<DayOfWeek>().ToHashSet()
            : daysOfWeek.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(d => (DayOfWeek)int.Parse(d, CultureInfo.InvariantCulture)).ToHashSet();
        var hours = hoursOfDay?.Split('-', StringSplitOptions.TrimEntries);
        return hours is [var from, var to]
            ? new ReportTimeFilter(days, int.Parse(from, CultureInfo.InvariantCulture), int.Parse(to, CultureInfo.InvariantCulture))
            : new ReportTimeFilter(days, 0, 24);
    }

    public bool IncludesDay(DateOnly date) => Days.Contains(date.DayOfWeek);

    /// <summary>
    /// The parts of the span on the counted days within the counted hours.
    /// </summary>
    public IEnumerable<(DateTime Start, DateTime End)> Apply(DateTime start, DateTime end)
    {
        for (var day = start.Date; day < end; day = day.AddDays(1))
        {
            var (from, to) = (Max(start, day.AddHours(FromHour)), Min(end, day.AddHours(ToHour)));
            if (Days.Contains(day.DayOfWeek) && to > from)
            {
                yield return (from, to);
            }
        }
    }

    /// <summary>
    /// How much of the span falls on the counted days within the counted hours.
    /// </summary>
    public TimeSpan GetDuration(DateTime start, DateTime end) => Apply(start, end).Aggregate(TimeSpan.Zero, (sum, part) => sum + (part.End - part.Start));

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
