/*
 * Records that carry a parsed AI tagging reply: suggested time ranges with their tag, held either
 * as an array or keyed by interval id, alongside an error text.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Parsed AI response row.
/// </summary>
public record ParsedSuggestion(
    DateTime Start,
    DateTime End,
    AiTagSuggestedTagModel SuggestedTag,
    string Note,
    bool Flagged,
    bool IsGap = false,
    bool FromPass2 = false,
    string Confidence = null);

/// <summary>
/// The record itself does not require that only one of its two values is set.
/// </summary>
public record AiTagParseResult(
    ParsedSuggestion[] Suggestions,
    string Error);

/// <summary>
/// Being keyed by interval id, each id maps to at most one suggestion.
/// </summary>
public record AiTagPass2ParseResult(
    IReadOnlyDictionary<string, ParsedSuggestion> ByIntervalId,
    string Error);

public record AiTagSuggestedTagModel(
    string TagCombination);
