using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

/// <summary>
/// Applies the setting that lets users append tags to the allowed combinations.
/// </summary>
public static class TagCombinationListHelper
{
    /// <summary>
    /// With <paramref name="allowAppendTags"/>, every combination gets the wildcard that allows further tags.
    /// </summary>
    public static string[] ApplyAllowAppendSettings(string[] tagCombinations, bool allowAppendTags) =>
        !allowAppendTags
            ? tagCombinations
            : tagCombinations.Select(c => c.EndsWith(TagCombination.AdditionalTagsWildcard, StringComparison.Ordinal)
                ? c
                : c + TagCombination.Separator + TagCombination.AdditionalTagsWildcard).ToArray();
}
