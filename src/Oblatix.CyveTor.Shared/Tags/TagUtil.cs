namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// Tag helpers by the names the settings and AI code use; the rules are those of <see cref="TagCombination"/>.
/// </summary>
public static class TagUtil
{
    public static string GetDisplayKey(IEnumerable<string> tags) => tags.GetDisplayKey();

    /// <summary>
    /// The display key of a combination as entered ("a,b ,c" gives "a, b, c").
    /// </summary>
    public static string GetTagCombinationDisplayKeyFromName(string name) => TagCombination.Split(name).GetDisplayKey();

    public static bool IsValidTag(string tag) => TagCombination.IsValidTag(tag);

    /// <summary>
    /// The tags of a combination, each once (ignoring case) as first spelled.
    /// </summary>
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination) =>
        TagCombination.Split(tagCombination).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
