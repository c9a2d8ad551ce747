namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// The timeline an activity comes from: its key, type and environment (device).
/// </summary>
public record ActivityTimelineModel(string Key, string Type, string? EnvironmentId);
