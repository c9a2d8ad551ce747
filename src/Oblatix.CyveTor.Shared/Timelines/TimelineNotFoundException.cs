namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Thrown where a timeline that was asked for does not exist.
/// </summary>
public class TimelineNotFoundException(string timelineKey) : Exception($"Timeline '{timelineKey}' does not exist.");
