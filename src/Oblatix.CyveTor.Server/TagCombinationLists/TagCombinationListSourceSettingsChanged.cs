namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Tells that the source of the allowed tag combinations has changed, and to what.
/// </summary>
public record TagCombinationListSourceSettingsChanged(TagCombinationListSourceSettings SourceSettings);
