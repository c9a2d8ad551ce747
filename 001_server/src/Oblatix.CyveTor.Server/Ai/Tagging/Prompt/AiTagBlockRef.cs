/*
 * Record naming a block by Id, with its Interval, Section number and optional Lines, which default
 * to null.
 */
namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

public record AiTagBlockRef(
    string Id,
    Interval Interval,
    int Section,
    IReadOnlyList<string>? Lines = null);
