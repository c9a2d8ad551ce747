namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>
/// A timeline that reports are made from, with its owner, device and schema.
/// </summary>
public record ReportTimeline(string TimelineKey, string TimelinePublishKey, ReportTimelineOwner Owner, string EnvironmentId, string DeviceName,
    string SchemaName);
