namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// When a timeline was last written.
/// </summary>
public record TimelineLastUpdate(DateTime UpdatedUtcTime);
