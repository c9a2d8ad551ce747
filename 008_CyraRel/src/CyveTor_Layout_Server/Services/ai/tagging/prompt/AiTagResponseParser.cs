using System.Text.Json;

using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Parses the model's JSON-lines output into <see cref="ParsedSuggestion"/>s bound to blocks, gaps or
/// pass-two intervals, validating tags against the prompt's tag reference.
/// </summary>
public class AiTagResponseParser
{
    /// <summary>
    /// Shared across calls and never added to; it stands in for a prompt that has no fixed tags.
    /// </summary>
    private static readonly HashSet<string> EmptyFixedTags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses a page-one response: one span line per tagged run of blocks or gap. The first reason a
    /// span was dropped is reported when no suggestion could be made.
    /// </summary>
    public AiTagParseResult Parse(string modelOutput, AiTagPromptData data)
    {
        if (string.IsNullOrWhiteSpace(modelOutput))
        {
            return new AiTagParseResult(Array.Empty<ParsedSuggestion>(), "Model returned no output.");
        }

        var suggestions = new List<ParsedSuggestion>();
        string? firstError = null;
        var objectCount = 0;
        // Keyed by display key and compared case-insensitively, so approval checks ignore casing.
        var approvedCombinations = data.ApprovedTags.ApprovedTags
            .Select(a => TagUtil.GetDisplayKey(a.Tags))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fixedTags = data.FixedTags ?? EmptyFixedTags;

        foreach (var element in EnumerateJsonObjects(modelOutput))
        {
            objectCount++;
            var error = TryAddSuggestions(element, data, approvedCombinations, fixedTags, suggestions);
            // Only the first drop reason is kept; it is reported only when no span at all was
            // usable.
            firstError ??= error;
        }

        if (suggestions.Count == 0)
        {
            return new AiTagParseResult(Array.Empty<ParsedSuggestion>(),
                objectCount == 0 ? "No JSON lines found in the model output." : firstError ?? "No usable spans in the model output.");
        }

        return new AiTagParseResult(RemoveOverlapsAndSort(suggestions), null);
    }

    /// <summary>
    /// Enumerates the JSON objects in the output, robust to prose, markdown fences and a single
    /// surrounding array: parses each line that looks like an object, then the outermost bracketed
    /// block as a whole.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateJsonObjects(string modelOutput)
    {
        // Splitting on '\n' alone still handles CRLF output, because Trim removes the '\r'.
        // Trimming the trailing comma lets the elements of a one-object-per-line array parse on
        // their own.
        foreach (var line in modelOutput.Split('\n'))
        {
            var trimmed = line.Trim().TrimEnd(',');
            if (!trimmed.StartsWith('{') || !trimmed.EndsWith('}')) continue;

            // Parsing happens before the yield, because C# forbids yield return inside a try block
            // that has a catch clause.
            JsonDocument? document = null;
            try
            {
                document = JsonDocument.Parse(trimmed);
            }
            catch (JsonException)
            {
                // Not a valid JSON object line; skip it.
            }

            if (document == null) continue;
            using (document)
                yield return document.RootElement.Clone();
        }

        // Objects of a one-object-per-line array are yielded by both this pass and the line pass.
        // Pass two keeps the first per interval, and overlap removal drops a repeated span that
        // starts before the kept span's end.
        var arrayStart = modelOutput.IndexOf('[');
        var arrayEnd = modelOutput.LastIndexOf(']');
        // Spans from the first '[' to the last ']'. Brackets in surrounding prose make this slice
        // invalid JSON, and it is then skipped.
        if (arrayStart < 0 || arrayEnd <= arrayStart) yield break;

        JsonDocument? array = null;
        try
        {
            array = JsonDocument.Parse(modelOutput.Substring(arrayStart, arrayEnd - arrayStart + 1));
        }
        catch (JsonException)
        {
            // Not a valid JSON array either.
        }

        if (array == null) yield break;
        using (array)
        {
            if (array.RootElement.ValueKind != JsonValueKind.Array) yield break;
            foreach (var element in array.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                yield return element.Clone();
            }
        }
    }

    /// <summary>
    /// Turns one parsed JSON span object into suggestions. Returns null on success, or a short
    /// reason string when the span could not be resolved (it is dropped).
    /// </summary>
    private static string? TryAddSuggestions(
        JsonElement element,
        AiTagPromptData RawPrompt,
        IReadOnlySet<string> approvedCombinations,
        IReadOnlySet<string> fixedTags,
        List<ParsedSuggestion> acc)
    {
        var fromId = GetString(element, "from");
        // A missing "to" makes the span cover a single block or gap.
        var toId = GetString(element, "to") ?? fromId;
        var tagText = GetString(element, "tag");
        if (fromId == null || tagText == null)
        {
            return "A span line is missing \"from\" or \"tag\".";
        }

        // Free text is also allowed when the prompt has no tag reference at all, because then
        // there is nothing to resolve against.
        var freeTextAllowed = RawPrompt.FreeTextTags || RawPrompt.TagsById.Count == 0;
        if (!TryResolveTag(tagText, RawPrompt.TagsById, approvedCombinations, fixedTags, freeTextAllowed,
                out var resolvedTag))
        {
            return $"Unknown tag reference \"{tagText}\".";
        }

        var suggestedTag = new AiTagSuggestedTagModel(resolvedTag);
        var note = GetString(element, "note");
        var conf = GetString(element, "conf");

        // A G or g prefix marks a gap id; anything else is treated as a block id.
        var fromIsGap = fromId.StartsWith('G') || fromId.StartsWith('g');
        var toIsGap = toId.StartsWith('G') || toId.StartsWith('g');
        if (fromIsGap || toIsGap)
        {
            var gaps = RawPrompt.Gaps ?? [];
            // A span that mixes a gap end with a block end is dropped, as is any gap span when the
            // prompt listed no gaps.
            if (gaps.Count == 0 || !fromIsGap || !toIsGap)
            {
                return "Away gaps are never tagged; the span was dropped.";
            }

            if (!string.Equals(fromId.Trim(), toId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "A gap span must reference a single gap id.";
            }

            var gap = gaps.FirstOrDefault(g => string.Equals(g.Id, fromId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (gap == null)
            {
                return $"Unknown gap id \"{fromId}\".";
            }

            // The flags read in the order flagged, gap, pass two, matching the order used in
            // CreateSuggestions.
            acc.Add(new ParsedSuggestion(gap.Interval.Start, gap.Interval.End, suggestedTag, note,
                false, true, false, conf));
            return null;
        }

        // Block ids are 1-based: "B3" maps to index 2.
        if (!TryBlockIndex(fromId, RawPrompt.Blocks, out var fromIndex) ||
            !TryBlockIndex(toId, RawPrompt.Blocks, out var toIndex))
        {
            return $"Unknown block id \"{fromId}\"-\"{toId}\".";
        }

        // Reversed spans are accepted rather than dropped.
        if (fromIndex > toIndex)
        {
            // swap
            (fromIndex, toIndex) = (toIndex, fromIndex);
        }

        // Break the span only at section boundaries: make one suggestion per contiguous run of
        // blocks that belong to the same section.
        var runStart = fromIndex;

        // The loop runs one past toIndex so the last run is flushed. For example, blocks B2..B5 in
        // sections X, X, Y, Y give two suggestions, B2–B3 and B4–B5.
        for (var i = fromIndex + 1; i <= toIndex + 1; i++)
        {
            // boundary when the next block is in a different section, or we ran off the end
            if (i > toIndex || RawPrompt.Blocks[i].Section != RawPrompt.Blocks[runStart].Section)
            {
                acc.Add(new ParsedSuggestion(
                    RawPrompt.Blocks[runStart].Interval.Start,
                    RawPrompt.Blocks[i - 1].Interval.End,
                    suggestedTag,
                    note,
                    false,
                    false,
                    false,
                    conf));
                runStart = i;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a model-emitted tag to a valid, db-form combination: a code combination is mapped to
    /// its display form. In a <c>compound&gt;value</c> reference a fixed compound is kept as is;
    /// otherwise the value replaces the last component of a compound with two or more components
    /// that is not approved, or is appended. When free-text tags are allowed (server-only mode),
    /// unknown text is kept as a new tag.
    /// </summary>
    private static bool TryResolveTag(
        string tagText,
        IReadOnlyDictionary<string, string> tagsById,
        IReadOnlySet<string> approvedCombinations,
        IReadOnlySet<string> fixedTags,
        bool freeTextAllowed,
        out string resolved)
    {
        resolved = "";
        var text = tagText.Trim();
        if (text.Length == 0) return false;

        // For example, with "T3" meaning "Project, Alpha", "T3>Beta" resolves to "Project, Beta"
        // when that compound is not approved. When it is approved, the result is "Project, Alpha,
        // Beta".
        var restSeparator = text.IndexOf('>');
        var restKey = (restSeparator >= 0 ? text[..restSeparator] : text).Trim();
        if (tagsById.TryGetValue(restKey, out var compound))
        {
            if (restSeparator < 0)
            {
                resolved = compound;
                return true;
            }

            // The value after '>' is ignored for a fixed compound.
            if (fixedTags.Contains(compound))
            {
                resolved = compound;
                return true;
            }

            var value = text[(restSeparator + 1)..].Trim();
            // A reference with nothing after '>' is rejected and does not fall through to the
            // later forms.
            if (value.Length == 0) return false;
            var components = compound.Split(',').Select(component => component.Trim()).ToList();
            if (components.Count >= 2 && !approvedCombinations.Contains(compound))
            {
                components[^1] = value;
            }
            else
            {
                components.Add(value);
            }

            resolved = string.Join(", ", components);
            return true;
        }

        var firstSeparator = text.IndexOf(',');
        // In the "T3, Beta" form the value is always appended, never substituted. An empty value
        // falls through to display-text matching.
        if (firstSeparator > 0 && tagsById.TryGetValue(text[..firstSeparator].Trim(), out var compoundWithDanglingValue))
        {
            if (fixedTags.Contains(compoundWithDanglingValue))
            {
                resolved = compoundWithDanglingValue;
                return true;
            }

            var value = text[(firstSeparator + 1)..].Trim();
            if (value.Length > 0)
            {
                resolved = compoundWithDanglingValue + ", " + value;
                return true;
            }
        }

        // The match ignores case, but the stored display casing is returned.
        foreach (var display in tagsById.Values)
        {
            if (!string.Equals(display, text, StringComparison.OrdinalIgnoreCase)) continue;
            resolved = display;
            return true;
        }

        if (freeTextAllowed)
        {
            // Server-only mode: keep a sensible new tag. Absolute references that fell outside the
            // request window are rejected.
            var firstToken = restKey.Split(',')[0].Trim();
            // A token such as "T12" or "a3" is an id that did not resolve; it is rejected instead
            // of being saved as tag text.
            var looksLikeReference = firstToken.Length >= 2 && firstToken[0] is 'A' or 'T' or 'a' or 't'
                && firstToken[1..].All(char.IsDigit);
            if (looksLikeReference) return false;

            resolved = text;
            return true;
        }

        return false;
    }

    private static bool TryBlockIndex(
        string id,
        IReadOnlyList<AiTagBlockRef> blocks,
        out int index)
    {
        index = -1;
        var trimmed = id.Trim();
        if (trimmed.Length < 2 || (trimmed[0] != 'B' && trimmed[0] != 'b')) return false;
        // Only ids 1 to Count are accepted, so "B0" and ids past the last block fail.
        if (!int.TryParse(trimmed[1..], out var number) || number < 1 || number > blocks.Count) return false;
        index = number - 1;
        return true;
    }

    private static string? GetString(JsonElement element, string name)
    {
        // Non-string values, such as a numeric "conf", read as absent.
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String) return null;
        return property.GetString();
    }

    /// <summary>
    /// Parses a page-two response: one <c>{"interval":"...","tag":"...","note":"..."}</c> line per
    /// resolved interval. Unknown intervals and tags are skipped; the first suggestion per interval wins.
    /// </summary>
    public AiTagPass2ParseResult ParsePass2(string modelOutput, AiTagPass2Prompt prompt)
    {
        // Ids compare case-insensitively; the dictionary is returned, empty, even on failure.
        var suggestions = new Dictionary<string, ParsedSuggestion>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(modelOutput))
        {
            return new AiTagPass2ParseResult(suggestions, "Model returned no output.");
        }

        var intervalsById = prompt.Intervals.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
        var approvedCombinations = prompt.ApprovedTags.ApprovedTags
            .Select(a => TagUtil.GetDisplayKey(a.Tags))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fixedTags = prompt.FixedTags ?? EmptyFixedTags;
        var freeTextAllowed = prompt.FreeTextTags || prompt.TagsById.Count == 0;
        var objectCount = 0;

        foreach (var element in EnumerateJsonObjects(modelOutput))
        {
            objectCount++;
            // "span" is accepted as an alternative name for "interval".
            var intervalText = GetString(element, "interval") ?? GetString(element, "span");
            var intervalId = intervalText?.Trim();
            var tagText = GetString(element, "tag");
            if (intervalId == null || tagText == null ||
                !intervalsById.TryGetValue(intervalId, out var interval) ||
                suggestions.ContainsKey(interval.Id) ||
                !TryResolveTag(tagText, prompt.TagsById, approvedCombinations, fixedTags, freeTextAllowed,
                    out var resolvedTag))
            {
                continue;
            }

            var note = GetString(element, "note");
            // The third flag marks these suggestions as coming from pass two.
            suggestions[interval.Id] = new ParsedSuggestion(
                interval.Interval.Start,
                interval.Interval.End,
                new AiTagSuggestedTagModel(resolvedTag),
                note,
                false,
                interval.IsGap,
                true,
                GetString(element, "conf"));
        }

        if (suggestions.Count == 0)
        {
            return new AiTagPass2ParseResult(suggestions,
                objectCount == 0 ? "No JSON lines found in the model output." : "No usable spans in the model output.");
        }

        return new AiTagPass2ParseResult(suggestions, null);
    }

    /// <summary>
    /// Drops spans that start before the end of an earlier kept span and returns the kept spans
    /// sorted by start.
    /// </summary>
    internal static ParsedSuggestion[] RemoveOverlapsAndSort(List<ParsedSuggestion> suggestions)
    {
        var sorted = new List<ParsedSuggestion>();
        // Starting at MinValue guarantees the earliest span is kept.
        var cursor = DateTime.MinValue;
        // OrderBy is stable, so among spans with equal starts the one added first is kept.
        foreach (var span in suggestions.OrderBy(s => s.Start))
        {
            // A span that starts exactly at the previous end is kept: touching is not overlapping.
            if (span.Start < cursor)
            {
                continue;
            }

            cursor = span.End;
            sorted.Add(span);
        }

        return sorted.ToArray();
    }
}
