namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The external source (a plugin such as a calendar) a timeline's activities are read from, by the source's name.
/// </summary>
public record TimelineSource(string Name);
