namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// How a tag combination is written: its tags separated by commas, such as "Client A, Project X". A last tag "*"
/// allows further tags after the listed ones.
/// </summary>
public static class TagCombination
{
    public const string Separator = ", ";
    public const string AdditionalTagsWildcard = "*";

    public static string[] Split(string combination) =>
        combination.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The combination's key, as shown and compared (ignoring case): its tags joined by <see cref="Separator"/>.
    /// </summary>
    public static string GetDisplayKey(this IEnumerable<string> tags) => string.Join(Separator, tags);

    /// <summary>
    /// Whether a tag can be stored: not empty, at most 255 characters, without line breaks or '|'.
    /// </summary>
    public static bool IsValidTag(string tag) => !string.IsNullOrWhiteSpace(tag) && tag.Length <= 255 && tag.IndexOfAny(['\r', '\n', '|']) < 0;

    /// <summary>
    /// Throws <see cref="InvalidTagNameException"/> for a tag that <see cref="IsValidTag"/> refuses.
    /// </summary>
    public static void AssertValidTag(string tag)
    {
        if (!IsValidTag(tag))
        {
            throw new InvalidTagNameException($"Invalid tag name '{tag}'.");
        }
    }
}
