namespace Oblatix.CyveTor.Server.Plugins.TagSources;

/// <summary>
/// A tag combination a plugin's tag source offers: its tags, outermost first, and the notes that go with it.
/// </summary>
public record TagCombination(string[] Tags, string? Notes);
