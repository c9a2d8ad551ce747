using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Prompt for tagging a contiguous block of activity intervals (Pass 2).
/// </summary>
public record AiTagPass2Prompt(
    string SystemPrompt,
    string UserPrompt,
    IReadOnlyList<AiTagPass2Interval> Intervals,
    IReadOnlyDictionary<string, string> TagsById,
    ApprovedTagsContainer ApprovedTags,
    IReadOnlySet<string>? FixedTags = null,
    bool FreeTextTags = false);

/// <summary>
/// One interval in a Pass 2 prompt's block; IsGap stays false unless the caller marks the entry as
/// a gap.
/// </summary>
public record AiTagPass2Interval(
    string Id,
    Interval Interval,
    string Note,
    string RejectedTag,
    bool IsGap = false);
