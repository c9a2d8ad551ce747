using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Sorts the days of a range (both ends included) into work days, weekends and work-free days, with the work-free and
/// additional work days it was made with.
/// </summary>
public class RangeService(IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
{
    public DateOnly[] GetAllDays(DateOnly from, DateOnly to) =>
        from > to ? [] : Enumerable.Range(0, to.DayNumber - from.DayNumber + 1).Select(from.AddDays).ToArray();

    public DayWorkTypeInfoModel GetDayType(DateOnly date) => DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, date.IsWeekend());

    public DateOnly[] GetWorkDays(DateOnly from, DateOnly to) => GetAllDays(from, to).Where(d => GetDayType(d).Type == DayWorkType.WorkDay).ToArray();

    /// <summary>
    /// The Saturdays and Sundays that are not additional work days.
    /// </summary>
    public DateOnly[] GetWeekendDays(DateOnly from, DateOnly to) =>
        GetAllDays(from, to).Where(d => d.IsWeekend() && !additionalWorkDays.ContainsKey(d)).ToArray();

    /// <summary>
    /// The work-free days; without those on a weekend where <paramref name="excludeWeekends"/>.
    /// </summary>
    public DateOnly[] GetWorkFreeDays(DateOnly from, DateOnly to, bool excludeWeekends) =>
        GetAllDays(from, to).Where(d => GetDayType(d).Type == DayWorkType.WorkFreeDay && !(excludeWeekends && d.IsWeekend())).ToArray();
}
