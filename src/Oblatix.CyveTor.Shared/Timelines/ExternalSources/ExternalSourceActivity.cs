namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// An activity read from an external source (such as a meeting): its id, group, name, notes, start and end.
/// </summary>
public record ExternalSourceActivity(string Id, ExternalSourceGroup Group, string Name, string? Notes, DateTimeOffset StartTime, DateTimeOffset EndTime);
