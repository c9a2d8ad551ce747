namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>
/// How far a report has read the timelines: in percent of their changes, whether it is up to date, the first error
/// and each timeline's progress.
/// </summary>
public record ReportProgress(string ReportName, int ProgressPercentage, bool UpToDate, Exception? Exception, TimelineReportProgress[]? Timelines);
