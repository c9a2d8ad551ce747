using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// One AI-suggested interval, ready for CyveTor persistence.
/// </summary>
public record ParsedSuggestion(
    DateTime Start,
    DateTime End,
    AiTagSuggestedTagModel SuggestedTag,
    string Note,
    bool Flagged,
    bool IsGap = false,
    bool FromPass2 = false,
    // AI's self-reported confidence in this suggestion;
    // null when the model omitted the attribute.
    string Confidence = null);

/// <summary>
/// Outcome of parsing one AI response against one day's data.
/// </summary>
public record AiTagParseResult(
    ParsedSuggestion[] Suggestions,
    string Error);

/// <summary>
/// Parse outcome for a Pass 2 (micro-interval) response: a dictionary keyed by
/// interval Id rather than a flat list, so each suggestion can be matched back
/// to the original input interval.
/// </summary>
public record AiTagPass2ParseResult(
    IReadOnlyDictionary<string, ParsedSuggestion> ByIntervalId,
    string Error);

/// <summary>
/// Combination of tags recognized from a single <c>&lt;tag&gt;A + B + C&lt;/tag&gt;</c> entry.
/// </summary>
public record AiTagSuggestedTagModel(string TagCombination);
