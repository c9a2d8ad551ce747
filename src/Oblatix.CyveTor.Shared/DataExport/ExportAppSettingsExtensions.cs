using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// Reads and writes the export settings: the CSV delimiter (<c>export.csvDelimiter</c>, a comma where not set) and
/// the date format (<c>export.dateTimeFormat</c>, ISO where not set).
/// </summary>
public static class ExportAppSettingsExtensions
{
    private const string CsvDelimiterKey = "export.csvDelimiter";
    private const string DateTimeFormatKey = "export.dateTimeFormat";

    public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>(CsvDelimiterKey) is { Length: > 0 } delimiter ? delimiter : ExportDataSettings.Default.CsvDelimiter;

    public static void SetExportCsvDelimiter(this IGlobalAppSettingsWriter writer, string? delimiter) => writer.Update(CsvDelimiterKey, delimiter);

    public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ExportDateTimeFormat?>(DateTimeFormatKey) ?? ExportDataSettings.Default.DateTimeFormatType;

    public static void SetExportDateTimeFormat(this IGlobalAppSettingsWriter writer, ExportDateTimeFormat format) =>
        writer.Update(DateTimeFormatKey, format.ToString());
}
