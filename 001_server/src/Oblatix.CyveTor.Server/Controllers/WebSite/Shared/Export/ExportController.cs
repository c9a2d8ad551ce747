/*
 * Converts a table posted by the client into a downloadable Excel or CSV file, or into
 * tab-separated text, using the export settings from the current settings snapshot. File exports
 * are written into a memory stream through the file export service. The stream is then rewound and
 * returned as a binary download.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Oblatix.CyveTor.Shared.DataExport.PlainText;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Export;

[Route("ui-api/export")]
public class ExportController : Controller
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileDataExportService _fileDataExportService;

    public ExportController(
        GlobalAppSettings appSettings,
        FileDataExportService fileDataExportService)
    {
        _appSettings = appSettings;
        _fileDataExportService = fileDataExportService;
    }

    [Authorize]
    [HttpPost, Route("toExcel")]
    public async Task<object> ToExcel([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();

        // The exporter is disposed at the end of this block, before the stream is rewound and
        // returned.
        using (var exporter = await _fileDataExportService.OpenAsync(
                   stream,
                   ExportType.Xlsx,
                   _appSettings.GetSnapshot().GetExportSettings(),
                   false,
                   cancellationToken).ConfigureAwait(false))
        {
            await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);
        }

        // Rewinding is required because the file result reads from the current position, so
        // without it the download would be empty.
        stream.Position = 0;

        // The memory stream is not disposed here; the file result reads it and disposes it after
        // the action returns.
        return File(stream, "application/octet-stream");
    }

    [Authorize]
    [HttpPost, Route("toCsv")]
    public async Task<object> ToCsv([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();

        using var exporter = await _fileDataExportService.OpenAsync(
            stream,
            ExportType.Csv,
            _appSettings.GetSnapshot().GetExportSettings(),
            true,
            cancellationToken).ConfigureAwait(false);

        await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);

        stream.Position = 0;

        return File(stream, "application/octet-stream");
    }

    /// <summary>
    /// Returns the table as text for the client to copy, without creating a stream.
    /// </summary>
    [Authorize]
    [HttpPost, Route("toClipboard")]
    public string ToClipboard([FromBody] ExportData exportData)
        => TsvPlainTextDataExporter.Format(exportData.Table, _appSettings.GetSnapshot().GetExportSettings());
}
