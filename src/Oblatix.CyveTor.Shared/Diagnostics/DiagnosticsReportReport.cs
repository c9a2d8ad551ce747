namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// How far a report has processed the timelines: its progress, whether it is up to date, and its error, if any.
/// </summary>
public record DiagnosticsReportReport(string ReportName, int ProgressPercentage, bool UpToDate, string? Error);
