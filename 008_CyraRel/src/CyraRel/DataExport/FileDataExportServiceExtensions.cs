/*
 * Writes tabular rows through the file export service. One overload streams async rows into an
 * in-memory stream and returns it as a file response. The other writes a ready array of rows to a
 * named file and disposes the exporter whether the write succeeds or throws.
 */
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.DataExport;

public static class FileDataExportServiceExtensions
{
    public static async Task<FileStreamResponse> GetExportFileAsync(
        this FileDataExportService fileDataExportService,
        IAsyncEnumerable<object[]> table,
        ExportType exportType,
        ExportDataSettings exportSettings,
        CancellationToken cancellationToken)
    {
        // The memory stream is not disposed here because the returned response takes it over.
        var stream = new MemoryStream();
        using (var exporter = await fileDataExportService.OpenAsync(stream, exportType, exportSettings, true, cancellationToken).ConfigureAwait(false))
        {
            await foreach (var row in table.WithCancellation(cancellationToken))
            {
                await exporter.WriteLineAsync(row, cancellationToken);
            }

            // Closing the exporter before rewinding lets it finish its output before the stream is
            // handed out.
            await exporter.CloseAsync(cancellationToken);

            // Without this rewind, a reader of the response would start at the end and see no
            // data.
            stream.Position = 0;
            return new FileStreamResponse(stream);
        }
    }

    public static async Task GetExportFileAsync(
        this FileDataExportService exportService,
        string fileName,
        ExportType exportType,
        ExportDataSettings exportSettings,
        object[][] exportData,
        CancellationToken cancellationToken = default)
    {
        // The exporter is opened outside the try block, so a failed open leaves nothing to
        // dispose.
        var exporter = await exportService
            .OpenAsync(fileName, exportType, exportSettings, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            await exporter.WriteAllLinesAndCloseAsync(exportData, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (exporter != null)
            {
                ((IDisposable)exporter).Dispose();
            }
        }
    }
}
