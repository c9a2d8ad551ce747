/*
 * Format picks a helper by the runtime type of the value, and the helpers read only the settings
 * given. A DateTimeOffset is first turned into its UTC DateTime. With SystemFromSettings, a date
 * and time is FormatDate and FormatTime joined by a space. Where no CustomSystemDateFormat is set,
 * it falls back to ISO.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Shared.DataExport.Formatting;

/// <summary>
/// Writes an exported value as text by the export settings: dates by <see cref="ExportDataSettings.DateTimeFormatType"/>,
/// times of day by the hour format, durations as hours:minutes:seconds, fractional numbers with the decimal separator
/// of the settings, anything else culture-invariant.
/// </summary>
public static class ExportValueFormatter
{
    /// <summary>
    /// The order of the cases matters: strings come before IFormattable, and double, float and
    /// decimal come before it so that they get the custom decimal separator. Integers fall through
    /// to plain invariant text.
    /// </summary>
    public static string Format(object? value, ExportDataSettings settings) => value switch
    {
        null => string.Empty,
        string text => text,
        DateTime dateTime => FormatDateTime(dateTime, settings),
        DateTimeOffset dateTimeOffset => FormatDateTime(dateTimeOffset.UtcDateTime, settings),
        DateOnly date => FormatDate(date, settings),
        TimeOnly time => FormatTime(time, settings),
        TimeSpan duration => FormatDuration(duration),
        double or float or decimal => FormatNumber((IFormattable)value, settings),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Hours come from TotalHours and are truncated, so days fold into hours: 1 day 2 h 3 min 4 s
    /// gives "26:03:04", and minus 90 minutes gives "-1:30:00".
    /// </summary>
    public static string FormatDuration(TimeSpan duration) =>
        (duration < TimeSpan.Zero ? "-" : string.Empty) +
        string.Create(CultureInfo.InvariantCulture, $"{(long)Math.Abs(duration.TotalHours)}:{Math.Abs(duration.Minutes):00}:{Math.Abs(duration.Seconds):00}");

    private static string FormatNumber(IFormattable number, ExportDataSettings settings)
    {
        var text = number.ToString(null, CultureInfo.InvariantCulture);
        // Invariant text with the default format has no group separators, so only the decimal
        // point is replaced: 3.5 with "," gives "3,5".
        return string.IsNullOrEmpty(settings.CustomDecimalSeparator) ? text : text.Replace(".", settings.CustomDecimalSeparator);
    }

    /// <summary>
    /// A Unix date is midnight read as UTC. SystemFromSettings without a custom format falls to
    /// ISO.
    /// </summary>
    private static string FormatDate(DateOnly date, ExportDataSettings settings) => settings.DateTimeFormatType switch
    {
        ExportDateTimeFormat.UnixTimestamp => ToUnixSeconds(date.ToDateTime(TimeOnly.MinValue)),
        ExportDateTimeFormat.SystemFromSettings when settings.CustomSystemDateFormat != null => date.ToString(settings.CustomSystemDateFormat, CultureInfo.InvariantCulture),
        _ => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The ISO form has no offset and no fractional seconds, and the Kind of the value is ignored.
    /// </summary>
    private static string FormatDateTime(DateTime dateTime, ExportDataSettings settings) => settings.DateTimeFormatType switch
    {
        ExportDateTimeFormat.UnixTimestamp => ToUnixSeconds(dateTime),
        ExportDateTimeFormat.SystemFromSettings when settings.CustomSystemDateFormat != null =>
            FormatDate(DateOnly.FromDateTime(dateTime), settings) + " " + FormatTime(TimeOnly.FromDateTime(dateTime), settings),
        _ => dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The 12-hour form uses invariant AM/PM, so 13:05:00 gives "01:05:00 PM".
    /// </summary>
    private static string FormatTime(TimeOnly time, ExportDataSettings settings) =>
        time.ToString(settings.DisplayHourFormat == DisplayHourFormat.H_24 ? "HH:mm:ss" : "hh:mm:ss tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// SpecifyKind reads the clock value as UTC whatever its Kind, with no conversion from local
    /// time: 1970-01-02 00:00 gives "86400".
    /// </summary>
    private static string ToUnixSeconds(DateTime dateTime) =>
        new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
}
