using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timesheets;

namespace Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;

/// <summary>
/// What a timesheet shows: whose tag timelines, grouped by which columns, with which totals, extra columns, rounding
/// and filters, for the days from <see cref="From"/> to <see cref="To"/> (excluded), and how days and durations are
/// written.
/// </summary>
public record GenerateTimesheetParameters(
    TimesheetDataSource[] DataSources,
    ColumnOption[] GroupBy,
    TotalType TotalBy,
    bool IncludeFirstLastOccurence,
    bool IncludeNotes,
    TimesheetRounding? Rounding,
    string? Filter,
    bool OnlyBillable,
    DateOnly From,
    DateOnly To,
    DayStartShift DayStartShift,
    DayOfWeek FirstDayOfWeek,
    string DecimalSeparator,
    TimeSpanFormat TimeSpanFormat);
