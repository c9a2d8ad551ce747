using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.TimeProviders;

/// <summary>
/// The system clock in the time zone set in the settings of the current context (<c>general.timeZoneId</c>), or of
/// the global scope within <see cref="TimeZoneSettingsScope.SetSingleTenant"/>; else in the system's time zone.
/// </summary>
public class SettingsTimeProvider(GlobalAppSettings appSettings) : TimeProvider
{
    /// <summary>
    /// The clock of code that has none given; the server sets it to its settings time provider at start.
    /// </summary>
    public static TimeProvider Current { get; set; } = System;

    public override TimeZoneInfo LocalTimeZone =>
        (TimeZoneSettingsScope.IsSingleTenant ? appSettings.GetSnapshotForGlobalScope() : appSettings.GetSnapshot()).GetTimeZoneInfoOrLocal();
}
