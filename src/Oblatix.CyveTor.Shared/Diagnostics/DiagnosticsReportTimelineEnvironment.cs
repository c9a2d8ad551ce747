namespace Oblatix.CyveTor.Shared.Diagnostics;

/// <summary>
/// An environment (device) timelines come from: its id, owner, display name and what its tracker told of it.
/// </summary>
public record DiagnosticsReportTimelineEnvironment(string EnvironmentId, int? OwnerId, string DeviceName, IReadOnlyDictionary<string, string?> Environment);
