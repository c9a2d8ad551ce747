using Oblatix.CyveTor.Shared.DayStartShifting;

namespace Oblatix.CyveTor.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    /// <summary>
    /// The current UTC time, of the given kind (e.g. Unspecified for values stored without a kind).
    /// </summary>
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind = DateTimeKind.Utc) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);

    /// <summary>
    /// The current day in the provider's time zone, where a day starts at the shifted hour.
    /// </summary>
    public static DateOnly GetLocalToday(this TimeProvider timeProvider, DayStartShift dayStartShift = default) =>
        timeProvider.GetLocalNow().DateTime.AsStartDateOnly(dayStartShift);

    public static DateOnly GetLocalYesterday(this TimeProvider timeProvider, DayStartShift dayStartShift = default) =>
        timeProvider.GetLocalToday(dayStartShift).AddDays(-1);

    /// <summary>
    /// The UTC time in the provider's time zone.
    /// </summary>
    public static DateTime ToLocalTime(this DateTime utcTime, TimeProvider timeProvider) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), timeProvider.LocalTimeZone);

    public static DateTimeOffset ToLocalTime(this DateTimeOffset time, TimeProvider timeProvider) =>
        TimeZoneInfo.ConvertTime(time, timeProvider.LocalTimeZone);

    /// <summary>
    /// The UTC time in the time zone of the settings (<see cref="SettingsTimeProvider.Current"/>).
    /// </summary>
    public static DateTime ToClockLocalTime(this DateTime utcTime) => utcTime.ToLocalTime(SettingsTimeProvider.Current);
}
