using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;

namespace Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;

/// <summary>
/// Writes a timesheet into a new temporary file of the export type; null where the timesheet has no time to show.
/// The caller deletes the file.
/// </summary>
public class ExportTimesheetService(TimesheetGenerator timesheetGenerator, FileDataExportService fileDataExportService)
{
    public async Task<string?> CreateTempExportFile(GenerateTimesheetParameters parameters, ExportType exportType, ExportDataSettings exportSettings,
        DayOfWeek firstDayOfWeek, CancellationToken cancellationToken)
    {
        var table = await timesheetGenerator.GenerateAsync(parameters with { FirstDayOfWeek = firstDayOfWeek }, cancellationToken).ConfigureAwait(false);
        if (table.Length == 0)
        {
            return null;
        }

        var fileName = Path.Combine(Path.GetTempPath(), $"Timesheet-{Guid.NewGuid():N}.{exportType.ToString().ToLowerInvariant()}");
        await fileDataExportService.GetExportFileAsync(fileName, exportType, exportSettings, table, cancellationToken).ConfigureAwait(false);
        return fileName;
    }
}
