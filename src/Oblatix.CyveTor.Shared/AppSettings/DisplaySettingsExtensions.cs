/*
 * Typed getters and setters for the keys under display, read from any settings snapshot and
 * written through a writer, which stores its changes only on commit. Where a getter has a fallback
 * (language "en", separator ".", the 24-hour clock), the fallback applies only when no source
 * holds the key. The other getters give the type's default where the key is missing. The boolean
 * setters each store one of two enum values.
 */
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings under <c>display</c>, a user's over the server's: language, date format (none: the language's),
/// decimal separator, hour format, how durations are shown, theme, and the state of the web UI.
/// </summary>
public static class DisplaySettingsExtensions
{
    /// <summary>
    /// The fallback applies only to a missing or null value; an empty string that is stored is
    /// returned as it is.
    /// </summary>
    public static string GetDisplayLanguage(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>("display.language") ?? "en";

    public static void SetDisplayLanguage(this IGlobalAppSettingsWriter writer, string value) => writer.Update("display.language", value);

    /// <summary>
    /// There is no fallback here, so a missing key gives null even though the return type is a
    /// non-nullable string.
    /// </summary>
    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("display.dateFormat");

    public static void SetDisplayDateFormat(this IGlobalAppSettingsWriter writer, string value) => writer.Update("display.dateFormat", value);

    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>("display.decimalSeparator") ?? ".";

    public static void SetDisplayDecimalSeparator(this IGlobalAppSettingsWriter writer, string value) => writer.Update("display.decimalSeparator", value);

    /// <summary>
    /// Reading the value as nullable lets a missing key be told apart from the enum's zero value.
    /// </summary>
    public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DisplayHourFormat?>("display.hourFormat") ?? DisplayHourFormat.H_24;

    /// <summary>
    /// Takes a flag rather than the enum, so only H_24 or H_12 can be written.
    /// </summary>
    public static void SetDisplayHourFormat(this IGlobalAppSettingsWriter writer, bool hourFormat24) =>
        writer.Update("display.hourFormat", hourFormat24 ? DisplayHourFormat.H_24 : DisplayHourFormat.H_12);

    public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TimeSpanFormat>("display.statisticsTimeSpanFormat");

    /// <summary>
    /// True stores DecimalHour and false stores HourMinute.
    /// </summary>
    public static void SetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsWriter writer, bool useDecimalHourFormat) =>
        writer.Update("display.statisticsTimeSpanFormat", useDecimalHourFormat ? TimeSpanFormat.DecimalHour : TimeSpanFormat.HourMinute);

    public static Themes GetDisplayTheme(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<Themes>("display.theme");

    public static void SetDisplayTheme(this IGlobalAppSettingsWriter writer, Themes value) => writer.Update("display.theme", value);

    /// <summary>
    /// A missing key reads as false.
    /// </summary>
    public static bool GetIsLeftMenuCollapsed(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("display.isLeftMenuCollapsed");

    public static void SetIsLeftMenuCollapsed(this IGlobalAppSettingsWriter writer, bool value) => writer.Update("display.isLeftMenuCollapsed", value);

    /// <summary>
    /// Whether the user has closed the notice shown while there is no data yet.
    /// </summary>
    public static bool GetNoDataModalClosed(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("display.noDataModalClosed");

    /// <summary>
    /// Only ever writes true; nothing here sets the flag back.
    /// </summary>
    public static void SetNoDataModalClosed(this IGlobalAppSettingsWriter writer) => writer.Update("display.noDataModalClosed", true);

    /// <summary>
    /// Null where no scope sets a dayView object.
    /// </summary>
    public static DayViewSettings? GetDayViewSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DayViewSettings?>("display.dayView");
}
