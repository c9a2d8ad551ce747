/*
 * Immutable record that pairs an Interval with a TagInterval from the Day namespace.
 */
using Oblatix.CyveTor.Server.Ai.Tagging.Day;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

public record AiTagContinuation(
    Interval Interval,
    TagInterval Tag);
