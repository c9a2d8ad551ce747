/*
 * Reads the timesheet entries, drops those the filters exclude, groups them into rows keyed by
 * total period and group-by values, rounds all row durations together, then lays out header, rows,
 * period totals and grand total as rows of cells. Round returns an array aligned by index with the
 * rows, and Sum reads that array, so every total adds rounded durations, not raw ones. GetPeriod
 * and GetValue give the grouping keys, while FormatDuration and Translate give the text cells.
 * With no entry left the result is an empty array, without header or total line.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;

/// <summary>
/// Makes a timesheet as a table: a header line, then a line for each combination of the group-by values (per total
/// period, with a total line after each period where totals are by period), then the grand total. Durations are
/// rounded as asked and written in the time span format of the parameters.
/// </summary>
public class TimesheetGenerator(TimesheetEntryReader entryReader, TranslationCache translationCache)
{
    public async Task<object?[][]> GenerateAsync(GenerateTimesheetParameters parameters, CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // With OnlyBillable only billable entries stay; a non-blank Filter is trimmed and must
        // occur, ignoring case, anywhere in the display key of the entry's tags.
        var entries = (await entryReader.ReadAsync(parameters.DataSources, parameters.From, parameters.To, parameters.DayStartShift, cancellationToken)
                .ConfigureAwait(false))
            .Where(e => !parameters.OnlyBillable || e.Billable)
            .Where(e => string.IsNullOrWhiteSpace(parameters.Filter) || e.Tags.GetDisplayKey().Contains(parameters.Filter.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (entries.Length == 0)
        {
            // ExportTimesheetService takes a length of zero to mean there is nothing to export.
            return [];
        }

        var columns = parameters.GroupBy;
        // The values are joined with the unit separator character so that different value tuples
        // cannot join into the same key, as ("a b", "c") and ("a", "b c") would with a space. Rows
        // are sorted by period first, which the period totals below rely on. The cells keep the
        // typed values of the group's first entry (a DateOnly for Days, a bool for Billable); the
        // notes are the distinct non-blank ones joined by "; ".
        var rows = entries
            .GroupBy(e => (Period: GetPeriod(parameters, e.Day), Values: string.Join('\u001f', columns.Select(c => Convert.ToString(GetValue(c.Type, e), CultureInfo.InvariantCulture)))))
            .OrderBy(g => g.Key.Period).ThenBy(g => g.Key.Values, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new Row(g.Key.Period, columns.Select(c => GetValue(c.Type, g.First())).ToArray(), TimeSpan.FromTicks(g.Sum(e => e.Duration.Ticks)),
                g.Min(e => e.Start), g.Max(e => e.End), string.Join("; ", g.Select(e => e.Notes).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())))
            .ToArray();
        // rounded[i] is the duration of rows[i].
        var rounded = Round(rows.Select(r => r.Duration).ToArray(), parameters.Rounding);

        // The not-rounded column is shown only where rounding really applies and it was asked for.
        var withNotRounded = parameters.Rounding is { Type: not RoundingOption.None, IncludeNotRounded: true };
        // Notes get their own column only where no group-by column already shows them.
        var withNotes = parameters.IncludeNotes && columns.All(c => c.Type != ColumnType.Notes);
        var header = columns.Select(c => (object?)c.Title)
            .Append(Translate(translation, "timesheet.columns.duration", "Duration"))
            .Concat(withNotRounded ? [Translate(translation, "timesheet.columns.notRounded", "Not rounded")] : [])
            .Concat(parameters.IncludeFirstLastOccurence ? [Translate(translation, "timesheet.columns.first", "First"), Translate(translation, "timesheet.columns.last", "Last")] : [])
            .Concat(withNotes ? [Translate(translation, "timesheet.columns.notes", "Notes")] : [])
            .ToArray();
        var total = Translate(translation, "timesheet.total", "Total");

        var table = new List<object?[]> { header };
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            table.Add(row.Values
                .Append(FormatDuration(parameters, rounded[i]))
                .Concat(withNotRounded ? [FormatDuration(parameters, row.Duration)] : [])
                .Concat(parameters.IncludeFirstLastOccurence ? [row.First, row.Last] : [])
                .Concat(withNotes ? [row.Notes] : [])
                .ToArray());
            // A period's total line follows its last row: the next row belongs to another period,
            // or there is none.
            if (parameters.TotalBy != TotalType.All && (i == rows.Length - 1 || rows[i + 1].Period != row.Period))
            {
                table.Add(TotalLine(parameters, header.Length, $"{total} {row.Period}", Sum(rows, rounded, i, r => r.Period == row.Period)));
            }
        }

        // The grand total adds the rounded durations of every row.
        table.Add(TotalLine(parameters, header.Length, total, Sum(rows, rounded, rows.Length - 1, _ => true)));
        return table.ToArray();
    }

    private static object?[] TotalLine(GenerateTimesheetParameters parameters, int length, string label, TimeSpan duration)
    {
        var line = new object?[length];
        line[0] = label;
        // The duration goes under the Duration header, which follows the group-by columns: with
        // two of them it is cell 2. The index is kept between 1 and the last cell.
        line[Math.Min(Math.Max(parameters.GroupBy.Length, 1), length - 1)] = FormatDuration(parameters, duration);
        return line;
    }

    /// <summary>
    /// Adds the rounded durations of rows 0 to last that pass the test; for a period total, last is
    /// that period's final row.
    /// </summary>
    private static TimeSpan Sum(Row[] rows, TimeSpan[] rounded, int last, Func<Row, bool> include) =>
        TimeSpan.FromTicks(Enumerable.Range(0, last + 1).Where(i => include(rows[i])).Sum(i => rounded[i].Ticks));

    private static object? GetValue(ColumnType type, TimesheetEntry entry) => type switch
    {
        ColumnType.AllTags => entry.Tags.GetDisplayKey(),
        ColumnType.FirstLevelTags => entry.Tags.ElementAtOrDefault(0) ?? string.Empty,
        ColumnType.SecondLevelTags => entry.Tags.ElementAtOrDefault(1) ?? string.Empty,
        ColumnType.ThirdLevelTags => entry.Tags.ElementAtOrDefault(2) ?? string.Empty,
        ColumnType.FourthLevelTags => entry.Tags.ElementAtOrDefault(3) ?? string.Empty,
        ColumnType.FifthLevelTags => entry.Tags.ElementAtOrDefault(4) ?? string.Empty,
        ColumnType.SixthLevelTags => entry.Tags.ElementAtOrDefault(5) ?? string.Empty,
        ColumnType.Days => entry.Day,
        ColumnType.Months => entry.Day.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        ColumnType.Years => entry.Day.Year,
        ColumnType.Timeline => entry.Timeline,
        ColumnType.Notes => entry.Notes ?? string.Empty,
        ColumnType.User => entry.User,
        ColumnType.Source => entry.Source,
        ColumnType.Billable => entry.Billable,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    /// <summary>
    /// For weeks the key is the period's first day. With Monday first and a Sunday: (0 - 1 + 7) % 7
    /// = 6, so six days back to the Monday.
    /// </summary>
    private static string GetPeriod(GenerateTimesheetParameters parameters, DateOnly day) => parameters.TotalBy switch
    {
        TotalType.Day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TotalType.Week => day.AddDays(-(((int)day.DayOfWeek - (int)parameters.FirstDayOfWeek + 7) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TotalType.Month => day.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        TotalType.Year => day.Year.ToString(CultureInfo.InvariantCulture),
        _ => string.Empty
    };

    /// <summary>
    /// Each duration rounded to the accuracy; with <see cref="RoundingOption.KeepSameTotal"/> durations are rounded down
    /// and the steps left to reach the rounded total go to those that lost the most.
    /// </summary>
    private static TimeSpan[] Round(TimeSpan[] durations, TimesheetRounding? rounding)
    {
        // A rounding with no positive accuracy leaves the durations as they are.
        var accuracy = rounding == null ? 0 : ((TimeSpan)rounding.Accuracy).Ticks;
        if (rounding == null || rounding.Type == RoundingOption.None || accuracy <= 0)
        {
            return durations;
        }

        // With 15 minutes accuracy, 20 minutes gives 30 with Top (rounded up) and 15 with Nearest;
        // the other types round down.
        var rounded = durations.Select(d => rounding.Type switch
        {
            RoundingOption.Top => (d.Ticks + accuracy - 1) / accuracy * accuracy,
            RoundingOption.Nearest => (d.Ticks + accuracy / 2) / accuracy * accuracy,
            _ => d.Ticks / accuracy * accuracy
        }).ToArray();
        if (rounding.Type == RoundingOption.KeepSameTotal)
        {
            // The steps missing to the rounded total. Three rows of 10 minutes at 15 minutes
            // accuracy each round down to 0; the 30 minutes total makes (30 + 7) / 15 = 2 steps,
            // so two rows get 15 minutes. Ties keep row order.
            var steps = (durations.Sum(d => d.Ticks) + accuracy / 2) / accuracy - rounded.Sum() / accuracy;
            foreach (var i in Enumerable.Range(0, durations.Length).OrderByDescending(i => durations[i].Ticks - rounded[i]).Take((int)Math.Max(0, steps)))
            {
                rounded[i] += accuracy;
            }
        }

        // A positive duration rounded to zero gets one step of accuracy where NeverRoundToZero is
        // set; this comes after the total was balanced, so it can raise the total.
        return rounded.Select((ticks, i) => TimeSpan.FromTicks(rounding.NeverRoundToZero && ticks == 0 && durations[i] > TimeSpan.Zero ? accuracy : ticks)).ToArray();
    }

    private static string FormatDuration(GenerateTimesheetParameters parameters, TimeSpan duration) =>
        ServerExportHelper.GetTimespanString(duration, parameters.TimeSpanFormat, parameters.DecimalSeparator);

    /// <summary>
    /// Where the translation gives back the key itself, the English text is used.
    /// </summary>
    private static string Translate(ITranslation translation, string key, string english) =>
        translation.Translate(key) is var text && text != key ? text : english;

    /// <summary>
    /// First and Last are the earliest start and the latest end of the row's entries.
    /// </summary>
    private record Row(string Period, object?[] Values, TimeSpan Duration, DateTime First, DateTime Last, string Notes);
}
