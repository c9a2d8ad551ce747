namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

/// <summary>
/// A tag combination list as a tag combination store keeps it: its content and the ETag that identifies the version.
/// </summary>
public record StoredTagCombinations(string Content, string ETag);
