namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// Something that happened to a timeline (e.g. published anew, disconnected), and when.
/// </summary>
public record DiagnosticsReportTimelineHistoryEntry(string TimelineKey, string? PublishKey, string Event, DateTime UtcTime);
