namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>
/// How far a report has read a timeline's change log, in percent of its changes, or why it could not.
/// </summary>
public record TimelineReportProgress(ReportTimeline Timeline, int ProgressPercentage, Exception? Exception);
