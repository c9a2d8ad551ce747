using Oblatix.CyveTor.Shared.DayStartShifting;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings under <c>general</c>: the first day of the week, the time zone (IANA or Windows id; the system's where
/// none is set), the hour a day starts at, and how old a timeline must be before its tracker may publish it anew.
/// </summary>
public static class GeneralSettingsExtensions
{
    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DayOfWeek?>("general.firstDayOfWeek") ?? DayOfWeek.Monday;

    public static void SetGeneralFirstDayOfWeek(this IGlobalAppSettingsWriter writer, DayOfWeek value) => writer.Update("general.firstDayOfWeek", value);

    public static string? GetGeneralTimeZoneId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>("general.timeZoneId");

    public static void SetGeneralTimeZoneId(this IGlobalAppSettingsWriter writer, string? value) => writer.Update("general.timeZoneId", value);

    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetGeneralTimeZoneId() is { Length: > 0 } id && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone)
            ? timeZone
            : TimeZoneInfo.Local;

    /// <summary>
    /// A negative time means that timelines are never published anew; one day by default.
    /// </summary>
    public static TimeSpan GetGeneralMinRepublishTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TimeSpan?>("general.minRepublishTime") ?? TimeSpan.FromDays(1);

    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<sbyte>("general.dayStartShift"));

    public static void SetDayStartShift(this IGlobalAppSettingsWriter writer, DayStartShift value) => writer.Update("general.dayStartShift", value.Hours);
}
