namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// A stored timeline: its keys, owner, environment, schema, whether it is private, its change count, connection state
/// and when it was last updated.
/// </summary>
public record DiagnosticsReportTimeline(
    string TimelineKey,
    string PublishKey,
    int OwnerId,
    string EnvironmentId,
    string SchemaName,
    bool IsPrivate,
    long? ChangeCount,
    string ConnectionState,
    DateTime LastUpdatedUtcTime);
