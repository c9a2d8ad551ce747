using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Flag + placeholder values needed to instantiate an <c>ai-tagging</c> prompt template
/// against a specific timeline. The values are computed by the caller.
///
/// Flags travel as named <c>bool</c>s on this record so the template-selection logic
/// reads like prose (<c>HasMeetingsOnActiveTime</c>) rather than opaque integers.
/// Placeholder values stay as <c>string</c>; the caller controls formatting
/// (dates, ISO codes, …).
/// </summary>
internal sealed record AiTagPromptVariables(
    // ─── Flags ────────────────────────────────────────────────────────────────
    bool NoTagsYet,
    bool HasOwnTags,
    bool HasAllowedTagsList,
    bool AllowedTagsCanBeExtended,
    bool SomeAllowedTagsAreFixed,
    bool SomeBlocksAlreadyTagged,
    bool HasMeetings,
    bool HasMeetingsOnActiveTime,
    bool HasMeetingsOnAwayTime,
    // ─── Variable values ──────────────────────────────────────────────────────
    string Language,
    string Date,
    string LastBlockId,
    string ExampleTagId,
    string ExampleTag,
    string ExampleTask)
{
    /// <summary>
    /// Flags keyed by the name the template uses to reference them.
    /// </summary>
    internal IReadOnlyDictionary<string, bool> Flags => new Dictionary<string, bool>
    {
        ["noTagsYet"] = NoTagsYet,
        ["hasOwnTags"] = HasOwnTags,
        ["hasAllowedTagsList"] = HasAllowedTagsList,
        ["allowedTagsCanBeExtended"] = AllowedTagsCanBeExtended,
        ["someAllowedTagsAreFixed"] = SomeAllowedTagsAreFixed,
        ["someBlocksAlreadyTagged"] = SomeBlocksAlreadyTagged,
        ["hasMeetings"] = HasMeetings,
        ["hasMeetingsOnActiveTime"] = HasMeetingsOnActiveTime,
        ["hasMeetingsOnAwayTime"] = HasMeetingsOnAwayTime,
    };

    /// <summary>
    /// Placeholder values keyed by the name the template uses, the camelCase form of each property.
    /// A new dictionary is built on every read, so hold the result when looking up several keys,
    /// and changes made to it never reach this record. Strings pass through unchanged and
    /// unchecked: "date" returns Date exactly as the caller formatted it, null included.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Values => new Dictionary<string, string>
    {
        ["language"] = Language,
        ["date"] = Date,
        ["lastBlockId"] = LastBlockId,
        ["exampleTagId"] = ExampleTagId,
        ["exampleTag"] = ExampleTag,
        ["exampleTask"] = ExampleTask,
    };
}
