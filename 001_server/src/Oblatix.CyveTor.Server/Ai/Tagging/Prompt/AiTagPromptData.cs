using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.Services;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Null optional lists count as empty in NeedsModel and HasAnythingToTag. Language becomes
/// "English" only when omitted; an explicit null stays null. Record equality compares list, set and
/// dictionary members by reference.
/// </summary>
public record AiTagPromptData(
    string SystemPrompt,
    string UserPrompt,
    IReadOnlyList<AiTagBlockRef> Blocks,
    IReadOnlyDictionary<string, string> TagsById,
    IReadOnlyList<Interval> ActiveIntervals,
    ApprovedTagsContainer ApprovedTags,
    IReadOnlyList<AiTagBlockRef>? Gaps = null,
    IReadOnlyList<AiTagContinuation>? Continuations = null,
    IReadOnlyList<string>? TagLines = null,
    string? Language = "English",
    IReadOnlyList<ApprovedTag>? ListEntries = null,
    IReadOnlySet<string>? FixedTags = null,
    bool FreeTextTags = false)
{
    // True when a model call is needed: there are blocks or gaps to tag.
    public bool NeedsModel => Blocks.Count > 0 || Gaps is { Count: > 0 };

    // True when there is anything to tag: either a model call is needed
    // or there is at least one pending continuation.
    public bool HasAnythingToTag => NeedsModel || Continuations is { Count: > 0 };
}
