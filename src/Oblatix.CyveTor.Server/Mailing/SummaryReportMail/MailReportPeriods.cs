using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// The days an email report covers (the end excluded): the period that holds the current day where asked for, else
/// the last whole period before it; weeks start on the first day of the week given.
/// </summary>
public static class MailReportPeriods
{
    public static Interval<DateOnly> GetRange(MailReportPeriod period, DateOnly currentDate, bool currentPeriod, DayOfWeek firstDayOfWeek)
    {
        var start = GetStart(period, currentDate, firstDayOfWeek);
        return currentPeriod ? new(start, Next(period, start)) : new(Previous(period, start), start);
    }

    public static Interval<DateOnly> GetPrevious(MailReportPeriod period, Interval<DateOnly> range) => new(Previous(period, range.Start), range.Start);

    /// <summary>
    /// The last day of the last whole period before the current day: what a scheduled report covers up to.
    /// </summary>
    public static DateOnly GetLastCompletedDay(MailReportPeriod period, DateOnly currentDate, DayOfWeek firstDayOfWeek) =>
        GetStart(period, currentDate, firstDayOfWeek).AddDays(-1);

    private static DateOnly GetStart(MailReportPeriod period, DateOnly date, DayOfWeek firstDayOfWeek) => period switch
    {
        MailReportPeriod.Daily => date,
        MailReportPeriod.Weekly => date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7)),
        MailReportPeriod.Monthly => new DateOnly(date.Year, date.Month, 1),
        MailReportPeriod.Annual => new DateOnly(date.Year, 1, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(period), period, null)
    };

    private static DateOnly Next(MailReportPeriod period, DateOnly start) => period switch
    {
        MailReportPeriod.Daily => start.AddDays(1),
        MailReportPeriod.Weekly => start.AddDays(7),
        MailReportPeriod.Monthly => start.AddMonths(1),
        _ => start.AddYears(1)
    };

    private static DateOnly Previous(MailReportPeriod period, DateOnly start) => period switch
    {
        MailReportPeriod.Daily => start.AddDays(-1),
        MailReportPeriod.Weekly => start.AddDays(-7),
        MailReportPeriod.Monthly => start.AddMonths(-1),
        _ => start.AddYears(-1)
    };
}
