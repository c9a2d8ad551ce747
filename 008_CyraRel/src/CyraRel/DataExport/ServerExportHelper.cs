/*
 * Formats nullable times, durations and dates as export strings, with invariant culture. A missing
 * value always becomes an empty string. The int and decimal-hours duration overloads convert to
 * TimeSpanSeconds and delegate to one formatter, and DateTime values lose their time part and go
 * through the DateOnly formatter.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.Formatting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;
using System.Globalization;

namespace Oblatix.CyveTor.Server.DataExport {
    public static class ServerExportHelper
    {
        public static string GetTimeOfDayString(int? value, DisplayHourFormat format)
        {
            if (!value.HasValue)
            {
                return String.Empty;
            }

            // The value is seconds since midnight. Example: 3723 gives 01:02:03 in 24-hour format
            // and "01:02:03 AM" otherwise.
            var exportTime = TimeOnly.FromTimeSpan((TimeSpan)TimeSpanSeconds.FromSeconds(value.Value));
            return exportTime.ToString(format == DisplayHourFormat.H_24 ? "R" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
        }

        public static string GetTimespanString(int? seconds, TimeSpanFormat format, string decimalSeparator)
        {
            return GetTimespanString(seconds.HasValue ? TimeSpanSeconds.FromSeconds(seconds.Value) : null, format, decimalSeparator);
        }

        /// <summary>
        /// Example: 2.25 hours becomes 8100 seconds, which formats as "2:15".
        /// </summary>
        public static string GetTimespanFromHoursToString(decimal? value, TimeSpanFormat format, string decimalSeparator)
        {
            return GetTimespanString(value.HasValue ? TimeSpanSeconds.FromHours((double)value.Value) : null, format, decimalSeparator);
        }

        public static string GetTimespanString(TimeSpanSeconds? time, TimeSpanFormat format, string decimalSeparator)
        {
            if (!time.HasValue)
            {
                return String.Empty;
            }

            // Example: 5400 seconds gives "1:30", or in decimal format "1.50h", which becomes
            // "1,50h" when the separator is ",". Hours are truncated, not rounded.
            return format != TimeSpanFormat.Decimal ? 
                $"{(int)time.Value.TotalHours}:{((TimeSpan)time.Value).Minutes:00}" : 
                time.Value.TotalHours.ToString("F", CultureInfo.InvariantCulture).Replace(".", decimalSeparator) + "h";
        }

        public static string GetDateString(DateTime? value, ExportDateTimeFormat format, string? displayFormat = null)
        {
            return GetDateOnlyString(value.HasValue ? new DateOnly(value.Value.Year, value.Value.Month, value.Value.Day) : null, format, displayFormat);
        }

        public static string GetDateOnlyString(DateOnly? value, ExportDateTimeFormat format, string? displayFormat = null)
        {
            if (!value.HasValue)
            {
                return String.Empty;
            }

            // SystemFromSettings with no display format falls through to the exception, just as an
            // unknown format does.
            return format switch
            {
                ExportDateTimeFormat.IsoFormat => value.Value.ToString("O", CultureInfo.InvariantCulture),
                ExportDateTimeFormat.SystemFromSettings when displayFormat != null => value.Value.ToString(displayFormat, CultureInfo.InvariantCulture),
                ExportDateTimeFormat.UnixTimestamp => value.Value.ToUnixTimestamp().ToString(CultureInfo.InvariantCulture),
                _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
            };
        }
    }
}
