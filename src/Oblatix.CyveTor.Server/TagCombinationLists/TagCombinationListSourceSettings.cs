namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Where the allowed tag combinations come from (setting <c>allowedTags.source</c>): entered manually, or read from
/// a file, whose path <see cref="SourceFilePath"/> gives.
/// </summary>
public record TagCombinationListSourceSettings(TagCombinationListSourceType SourceType, string? SourceFilePath)
{
    public static TagCombinationListSourceSettings Manual { get; } = new(TagCombinationListSourceType.Manual, null);

    public static TagCombinationListSourceSettings Default => Manual;

    public static TagCombinationListSourceSettings File(string? sourceFilePath) => new(TagCombinationListSourceType.File, sourceFilePath);
}
