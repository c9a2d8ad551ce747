/*
 * Turns report parameters plus a concrete date interval into a timesheet export file on disk and
 * returns its path. Formatting options come from the current settings snapshot; the export itself
 * is done by the export service.
 */
using Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetReportFileGenerator(GlobalAppSettings globalAppSettings,
	ExportTimesheetService exportTimesheetService)
{
	private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	private readonly ExportTimesheetService _exportTimesheetService = exportTimesheetService;

	/// <summary>
	/// The returned path may be null. Deleting the file is left to the caller, as
	/// SendTimesheetMailAsync does in its finally block.
	/// </summary>
	public async Task<string?> CreateTempReportFile(TimesheetParameters timesheet, Shared.Intervals.Interval<DateOnly> interval, Shared.DataExport.ExportType exportType, CancellationToken cancellationToken)
	{
		var settings = _globalAppSettings.GetSnapshot();
		// The interval's start and end become the report range. Day start shift, first day of
		// week, decimal separator and time span format all come from one snapshot, so they stay
		// consistent with each other.
		var generateTimesheetParameters = new GenerateTimesheetParameters(timesheet.DataSources,
		                                                                  timesheet.GroupBy,
		                                                                  timesheet.TotalBy,
		                                                                  timesheet.IncludeFirstLastOccurence,
		                                                                  timesheet.IncludeNotes,
		                                                                  timesheet.Rounding,
		                                                                  timesheet.Filter,
		                                                                  timesheet.OnlyBillable,
		                                                                  interval.Start,
		                                                                  interval.End,
		                                                                  settings.GetDayStartShift(),
		                                                                  settings.GetGeneralFirstDayOfWeek(),
		                                                                  settings.GetDisplayDecimalSeparator(),
		                                                                  settings.GetDisplayStatisticsTimeSpanFormat());

		// The first day of week is passed again, from the same snapshot, together with the default
		// export data settings.
		var fileName = await _exportTimesheetService.CreateTempExportFile(generateTimesheetParameters,
		                                                                  exportType,
		                                                                  Shared.DataExport.ExportDataSettings.Default,
		                                                                  settings.GetGeneralFirstDayOfWeek(),
		                                                                  cancellationToken).ConfigureAwait(false);
		return fileName;
	}
}
