namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// What an external activity belongs to (such as a calendar): its id, name and color.
/// </summary>
public record ExternalSourceGroup(string Id, string Name, string Color);
