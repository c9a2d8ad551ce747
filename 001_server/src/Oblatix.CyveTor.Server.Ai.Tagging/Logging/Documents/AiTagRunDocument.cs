/*
 * Immutable records that make up one logged AI tagging run document, serialized with
 * Newtonsoft.Json, with the status written as its enum name rather than a number; the run nests a
 * prompt summary, one entry per model call and two suggestion arrays.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

/// <summary>
/// Document representing one tagging run for a (user, day).
/// </summary>
public record AiTagRunDocument(
    string RunId,
    int UserId,
    DateOnly Day,
    DateTime StartedUtcTime,
    DateTime EndedUtcTime,
    [property: JsonConverter(typeof(StringEnumConverter))] AiTagRunStatus Status,
    string? Error,
    string ServerVersion,
    string Provider,
    string Model,
    bool ReviewEnabled,
    int? AutoAcceptAfterDays,
    AiTagRunPromptSummary Prompt,
    AiTagRunCall[] Calls,
    AiTagRunSuggestion[] ClippedSuggestions,
    AiTagRunSuggestion[] FinalSuggestions);

/// <summary>
/// Counts describing the prompt input, plus its total active seconds and language.
/// </summary>
public record AiTagRunPromptSummary(
    int Blocks,
    int Gaps,
    int Continuations,
    long ActiveSeconds,
    string Language);

/// <summary>
/// One model call within a run; token counts are nullable, so a call can be logged without them.
/// </summary>
public record AiTagRunCall(
    int Pass,
    string SystemPromptHash,
    int UserPromptLength,
    long? InputTokens,
    long? OutputTokens,
    long DurationMs,
    string? ParseError,
    AiTagRunSuggestion[] Suggestions);
