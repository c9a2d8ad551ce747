namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// A tag report table: its column headers (days, users …) and, per row, the seconds tagged in each column.
/// </summary>
public record TagReportResult(object[] Columns, double[][] TotalSeconds);
