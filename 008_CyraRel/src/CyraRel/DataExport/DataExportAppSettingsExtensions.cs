/*
 * Builds export settings by copying the default export settings and overriding the date-time
 * format, CSV delimiter, decimal separator, hour format and date format with the values in the
 * global app settings snapshot.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Server.DataExport;

public static class DataExportAppSettingsExtensions
{
    public static ExportDataSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot) => 
        ExportDataSettings.Default with
        {
            DateTimeFormatType = snapshot.GetExportDateTimeFormat(), 
            CsvDelimiter = snapshot.GetExportCsvDelimiter(),
            CustomDecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
            DisplayHourFormat = snapshot.GetDisplayHourFormat(),
            CustomSystemDateFormat = snapshot.GetDisplayDateFormat()
        };
}
