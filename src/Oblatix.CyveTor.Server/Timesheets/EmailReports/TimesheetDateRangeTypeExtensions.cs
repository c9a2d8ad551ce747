using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// The days a timesheet date range covers as of a day (the end excluded); weeks start on the first day of the week of
/// the settings, half months on the 1st and the 16th, and the past days end before the day.
/// </summary>
public static class TimesheetDateRangeTypeExtensions
{
    public static Interval<DateOnly> GetInterval(this TimesheetDateRangeType dateRangeType, IGlobalAppSettingsSnapshot snapshot, DateOnly today)
    {
        var weekStart = today.AddDays(-(((int)today.DayOfWeek - (int)snapshot.GetGeneralFirstDayOfWeek() + 7) % 7));
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var halfMonthStart = today.Day < 16 ? monthStart : monthStart.AddDays(15);
        var previousHalfMonthStart = today.Day < 16 ? monthStart.AddMonths(-1).AddDays(15) : monthStart;
        var yearStart = new DateOnly(today.Year, 1, 1);
        return dateRangeType switch
        {
            TimesheetDateRangeType.Day => new(today, today.AddDays(1)),
            TimesheetDateRangeType.Yesterday => new(today.AddDays(-1), today),
            TimesheetDateRangeType.ThisWeek => new(weekStart, weekStart.AddDays(7)),
            TimesheetDateRangeType.ThisHalfMonth => new(halfMonthStart, today.Day < 16 ? monthStart.AddDays(15) : monthStart.AddMonths(1)),
            TimesheetDateRangeType.ThisMonth => new(monthStart, monthStart.AddMonths(1)),
            TimesheetDateRangeType.ThisYear => new(yearStart, yearStart.AddYears(1)),
            TimesheetDateRangeType.PreviousWeek => new(weekStart.AddDays(-7), weekStart),
            TimesheetDateRangeType.PreviousHalfMonth => new(previousHalfMonthStart, halfMonthStart),
            TimesheetDateRangeType.PreviousMonth => new(monthStart.AddMonths(-1), monthStart),
            TimesheetDateRangeType.PreviousYear => new(yearStart.AddYears(-1), yearStart),
            TimesheetDateRangeType.Past7Days => new(today.AddDays(-7), today),
            TimesheetDateRangeType.Past14Days => new(today.AddDays(-14), today),
            TimesheetDateRangeType.Past28Days => new(today.AddDays(-28), today),
            TimesheetDateRangeType.Past60Days => new(today.AddDays(-60), today),
            _ => throw new ArgumentOutOfRangeException(nameof(dateRangeType), dateRangeType, null)
        };
    }
}
