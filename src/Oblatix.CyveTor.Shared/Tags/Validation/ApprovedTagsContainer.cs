namespace Oblatix.CyveTor.Shared.Tags.Validation;

/// <summary>
/// The tag combinations a user may use. An empty list allows every combination, unless built not to.
/// </summary>
public sealed class ApprovedTagsContainer
{
    private readonly bool _allowAnyWhenEmpty;

    private ApprovedTagsContainer(IReadOnlyList<ApprovedTag> approvedTags, bool allowAnyWhenEmpty)
    {
        ApprovedTags = approvedTags;
        _allowAnyWhenEmpty = allowAnyWhenEmpty;
    }

    public IReadOnlyList<ApprovedTag> ApprovedTags { get; }

    public static ApprovedTagsContainer Build(ApprovedTag[] approvedTags, bool allowAnyWhenEmpty = true) => new(approvedTags, allowAnyWhenEmpty);

    public bool IsApproved(IReadOnlyList<string> tags) =>
        tags.Count > 0 && ((ApprovedTags.Count == 0 && _allowAnyWhenEmpty) || ApprovedTags.Any(a => a.Allows(tags)));

    /// <summary>
    /// Whether the combination, written as its display key ("A, B"), is allowed.
    /// </summary>
    public bool IsApprovedTagCombination(string tagCombination) => IsApproved(TagCombination.Split(tagCombination));
}
