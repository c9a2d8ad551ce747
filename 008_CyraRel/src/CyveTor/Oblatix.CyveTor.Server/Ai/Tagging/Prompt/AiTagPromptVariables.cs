/*
 * Holds the inputs for filling an AI tagging prompt: nine yes/no conditions and six text values,
 * each exposed under a camelCase key through two lookup tables.
 */
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// As a positional record, its properties are set only at construction or through a with
/// expression, and two instances with the same fifteen values compare equal.
/// </summary>
internal sealed record AiTagPromptVariables(
    bool NoTagsYet,
    bool HasOwnTags,
    bool HasAllowedTagsList,
    bool AllowedTagsCanBeExtended,
    bool SomeAllowedTagsAreFixed,
    bool SomeBlocksAlreadyTagged,
    bool HasMeetings,
    bool HasMeetingsOnActiveTime,
    bool HasMeetingsOnAwayTime,
    string Language,
    string Date,
    string LastBlockId,
    string ExampleTagId,
    string ExampleTag,
    string ExampleTask)
{
    /// <summary>
    /// Builds a fresh dictionary on every read, so changes made by casting it back are not kept in
    /// the record; each key is its property name with a lowercase first letter.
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
    /// Uses the same key scheme as Flags; a null string property is stored as a null value under
    /// its key, not left out.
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
