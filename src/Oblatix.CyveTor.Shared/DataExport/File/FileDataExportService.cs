namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Opens exporters that write tables as CSV or Excel files, into a stream of the caller's or a new file. With
/// <c>formatValues</c> values are written as text by the export settings; without, culture-invariant (CSV) or as typed
/// cells (Excel).
/// </summary>
public class FileDataExportService
{
    public Task<FileDataExporter> OpenAsync(Stream stream, ExportType exportType, ExportDataSettings settings, bool formatValues, CancellationToken cancellationToken) =>
        Task.FromResult(Open(stream, exportType, settings, formatValues, false));

    /// <summary>
    /// Creates the file, or overwrites it; the exporter closes it.
    /// </summary>
    public Task<FileDataExporter> OpenAsync(string fileName, ExportType exportType, ExportDataSettings settings, CancellationToken cancellationToken) =>
        Task.FromResult(Open(System.IO.File.Create(fileName), exportType, settings, true, true));

    private static FileDataExporter Open(Stream stream, ExportType exportType, ExportDataSettings settings, bool formatValues, bool ownsStream) => exportType switch
    {
        ExportType.Csv => new CsvFileDataExporter(stream, formatValues ? settings : ExportDataSettings.Default with { CsvDelimiter = settings.CsvDelimiter }, ownsStream),
        ExportType.Xlsx => new XlsxFileDataExporter(stream, settings, formatValues, ownsStream),
        _ => throw new ArgumentOutOfRangeException(nameof(exportType), exportType, null)
    };
}
