namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelines;

/// <summary>
/// A row of the timelines table: the timeline with the refs of its environment and owner rows.
/// </summary>
public record TimelineTableRow(TimelineModel Timeline, int? EnvironmentRef, int? OwnerRef);
