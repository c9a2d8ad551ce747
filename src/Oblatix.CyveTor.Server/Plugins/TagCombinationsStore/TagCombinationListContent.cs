namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// One stored tag combination list: its id and its content, JSON text.
/// </summary>
public record TagCombinationListContent(string Id, string Content);
