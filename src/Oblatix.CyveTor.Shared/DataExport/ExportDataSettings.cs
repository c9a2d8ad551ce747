using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// How exported values are written as text: dates and times (<see cref="DateTimeFormatType"/>, with
/// <see cref="CustomSystemDateFormat"/> for the display format), the decimal separator, the hour format and the CSV
/// delimiter. <see cref="Default"/> is ISO dates, a point, 24 hours and commas.
/// </summary>
public record ExportDataSettings
{
    public static ExportDataSettings Default { get; } = new();

    public ExportDateTimeFormat DateTimeFormatType { get; init; } = ExportDateTimeFormat.IsoFormat;

    public string CsvDelimiter { get; init; } = ",";

    public string? CustomDecimalSeparator { get; init; }

    public DisplayHourFormat DisplayHourFormat { get; init; } = DisplayHourFormat.H_24;

    public string? CustomSystemDateFormat { get; init; }
}
