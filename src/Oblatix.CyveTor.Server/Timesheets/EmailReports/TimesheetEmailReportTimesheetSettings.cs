using Oblatix.CyveTor.Shared.Timesheets;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// The timesheet of a timesheet email report as stored: whose timelines, the date range and total type (names of
/// <see cref="TimesheetDateRangeType"/> and <c>TotalType</c>), the columns to group by (<c>ColumnType</c> names
/// separated by commas), rounding, extra columns and the filters.
/// </summary>
public record TimesheetEmailReportTimesheetSettings(
    TimesheetDataSource[] DataSources,
    string DateRangeType,
    string GroupBy,
    string TotalBy,
    bool IncludeFirstLastOccurrence,
    bool IncludeNotes,
    TimesheetRoundingSettings? Rounding,
    string? Filter,
    bool OnlyBillable);
