using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// What kind of day a date is, with the name of the work-free or additional work day where it is one. An additional
/// work day is a work day, even on a weekend; a work-free day is work-free, even on a weekend.
/// </summary>
public record DayWorkTypeInfoModel(DayWorkType Type, string Name)
{
    public static DayWorkTypeInfoModel Create(DateOnly date, IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays, bool isWeekend) =>
        additionalWorkDays.TryGetValue(date, out var workDay) ? new(DayWorkType.WorkDay, workDay.Name)
        : workFreeDays.TryGetValue(date, out var workFreeDay) ? new(DayWorkType.WorkFreeDay, workFreeDay.Name)
        : new(isWeekend ? DayWorkType.Weekend : DayWorkType.WorkDay, string.Empty);
}
