using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

/// <summary>
/// The work-free days (setting <c>workFreeDays</c>) and the additional work days (setting <c>additionalWorkDays</c>),
/// by date.
/// </summary>
public static class WorkFreeDaysSettingsExtensions
{
    public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetWorkFreeDays(this IGlobalAppSettingsSnapshot snapshot) =>
        ByDate(snapshot.GetArray<WorkDayWithName>("workFreeDays"));

    public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetAdditionalWorkDays(this IGlobalAppSettingsSnapshot snapshot) =>
        ByDate(snapshot.GetArray<WorkDayWithName>("additionalWorkDays"));

    private static Dictionary<DateOnly, WorkDayWithName> ByDate(WorkDayWithName[] days) => days.DistinctBy(d => d.Date).ToDictionary(d => d.Date);
}
