namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// What a diagnostics report tells of the server: the system it runs on, the environments and timelines it keeps,
/// their history and how far the reports are.
/// </summary>
public record DiagnosticsReport(
    DiagnosticsReportSystem System,
    DiagnosticsReportTimelineEnvironment[] TimelineEnvironments,
    DiagnosticsReportTimeline[] Timelines,
    DiagnosticsReportTimelineHistoryEntry[] TimelineHistoryEntries,
    DiagnosticsReportReport[] Reports);
