namespace Oblatix.CyveTor.Shared.Tags.Validation;

/// <summary>
/// An allowed tag combination: its tags and whether further tags may follow them.
/// </summary>
public record ApprovedTag(string[] Tags, bool AllowAdditionalTags)
{
    /// <summary>
    /// The allowed combination a list line gives ("A, B" or "A, B, *"), or null for a line without tags.
    /// </summary>
    public static ApprovedTag? Parse(string tagCombination)
    {
        var tags = TagCombination.Split(tagCombination);
        var allowAdditionalTags = tags.Length > 0 && tags[^1] == TagCombination.AdditionalTagsWildcard;
        var approved = allowAdditionalTags ? tags[..^1] : tags;
        return approved.Length == 0 ? null : new ApprovedTag(approved, allowAdditionalTags);
    }

    /// <summary>
    /// Whether the tags are this combination, or start with it where additional tags are allowed (ignoring case).
    /// </summary>
    public bool Allows(IReadOnlyList<string> tags) =>
        (AllowAdditionalTags ? tags.Count >= Tags.Length : tags.Count == Tags.Length)
        && Tags.Select((tag, i) => string.Equals(tag, tags[i], StringComparison.OrdinalIgnoreCase)).All(equal => equal);
}
