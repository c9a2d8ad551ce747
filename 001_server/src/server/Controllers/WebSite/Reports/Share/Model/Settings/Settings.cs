/*
 * Carries the display settings a shared report needs, built from the server-wide settings
 * snapshot. Date format, decimal separator, decimal-hour flag and day-start shift are fixed at
 * construction. Language, first day of week, menu state and theme flag have setters and can be
 * changed afterwards.
 */
using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share.Model.Settings;

public class SharedReportSettings
{
    public SharedReportSettings(string dateFormat, string decimalSeparator, bool useDecimalHourFormat, string language, DayOfWeek firstDayOfWeek, DayStartShift shiftDayStart, bool isLeftMenuCollapsed, bool darkTheme)
    {
        DateFormat = dateFormat;
        DecimalSeparator = decimalSeparator;
        UseDecimalHourFormat = useDecimalHourFormat;
        Language = language;
        FirstDayOfWeek = firstDayOfWeek;
        ShiftDayStart = shiftDayStart;
        IsLeftMenuCollapsed = isLeftMenuCollapsed;
        DarkTheme = darkTheme;
    }

    public string DateFormat { get; }
    public string DecimalSeparator { get; }
    public bool UseDecimalHourFormat { get; }
    public string Language { get; set; }
    public DayOfWeek FirstDayOfWeek { get; set; }
    public DayStartShift ShiftDayStart { get; }
    public bool IsLeftMenuCollapsed { get; set; }
    public bool DarkTheme { get; set; }

    /// <summary>
    /// Two settings are reduced to flags. Only the DecimalHour time-span format makes
    /// UseDecimalHourFormat true, and only the Dark theme makes DarkTheme true; every other format
    /// or theme gives false.
    /// </summary>
    public static SharedReportSettings CreateFromServerSettings(IGlobalAppSettingsSnapshot snapshot) => new(
        snapshot.GetDisplayDateFormat(),
        snapshot.GetDisplayDecimalSeparator(),
        snapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.DecimalHour,
        snapshot.GetDisplayLanguage(),
        snapshot.GetGeneralFirstDayOfWeek(),
        snapshot.GetDayStartShift(),
        snapshot.GetIsLeftMenuCollapsed(),
        snapshot.GetDisplayTheme() == Themes.Dark
        );
}
