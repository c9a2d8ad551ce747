/*
 * Positional record for one suggestion: a Start to End span, Tag, Note, string Confidence and
 * three boolean flags.
 */
using System;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

public record AiTagRunSuggestion (
    DateTime Start,
    DateTime End,
    string Tag,
    string Note,
    string Confidence,
    bool Flagged,
    bool IsGap,
    bool FromPass2);
