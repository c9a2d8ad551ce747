/*
 * Builds the second-pass tagging prompt, which asks for repairs to first-pass suggestions. The
 * regions sent are flagged suggestions plus any free blocks that no single suggestion mostly
 * covers, numbered S1, S2… by start time. Approved tag entries are scored against words from those
 * regions, and the best ones get A1, A2… references next to the existing tag ids. Section flags
 * and placeholders are rendered into both halves of an embedded template. The returned prompt
 * carries the interval metadata, the reference-to-tag map and the fixed-tag set used to read the
 * reply.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

internal static class AiTagPass2PromptBuilder
{
    private const string TemplateResourceName =
        "Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagPass2Prompt.txt";

    /// <summary>
    /// Loaded once on first use, with CRLF turned into LF so the template uses the same line ending
    /// as the '\n'-joined placeholder text.
    /// </summary>
    private static readonly Lazy<string> Template =
        new(() => ResourceHelper
            .GetStringResourceByFullName(TemplateResourceName, typeof(AiTagPass2PromptBuilder).Assembly)
            .Replace("\r\n", "\n"));

    /// Null when there is nothing to repair — no flagged segment and every free block is already covered.
    internal static AiTagPass2Prompt? Build(AiTagPromptData data, ParsedSuggestion[] flaggedSegments)
    {
        // Unflagged suggestions are used only as before/after neighbours for the regions.
        var reviewed = flaggedSegments.Where(f => !f.Flagged).ToList();
        // Coverage includes flagged suggestions too, so a block lying under a flagged segment is
        // not sent a second time.
        var covered = flaggedSegments.Select(f => new Interval(f.Start, f.End)).ToList();

        var regions = new List<RawInterval>();
        foreach (var flagged in flaggedSegments.Where(f => f.Flagged))
            regions.Add(new RawInterval(new Interval(flagged.Start, flagged.End), flagged.Note, flagged.SuggestedTag.TagCombination, null, flagged.IsGap));

        foreach (var block in data.Blocks)
        {
            // Uncovered blocks go in with their own lines and no note or rejected tag.
            if (IsCovered(block.Interval, covered)) continue;
            regions.Add(new RawInterval(block.Interval, null, null, block.Lines));
        }

        if (regions.Count == 0) return null;

        // OrderBy is stable, so a block starting at the same time as a flagged segment keeps its
        // later place.
        var ordered = regions
            .OrderBy(r => r.Interval.Start)
            .Select((r, n) => ($"S{n + 1}", r))
            .ToList();

        // Words from notes, rejected tags and block lines form the set that approved entries are
        // scored against.
        var allIntervalTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rejectedFirstLevels = new List<string>();
        foreach (var (_, region) in ordered)
        {
            AiTagPromptHelper.AddTokens(allIntervalTokens, region.Note);
            if (region.RejectedTag != null)
            {
                AiTagPromptHelper.AddTokens(allIntervalTokens, region.RejectedTag);
                // Entries that share a rejected tag's first level later get 100 extra points.
                rejectedFirstLevels.Add(FirstLevel(region.RejectedTag));
            }
            foreach (var line in region.Lines ?? [])
                AiTagPromptHelper.AddTokens(allIntervalTokens, line);
        }

        // Entries whose display key already has an id in TagsById are dropped so one tag does not
        // get two references.
        var knownTags = new HashSet<string>(data.TagsById.Values, StringComparer.OrdinalIgnoreCase);
        var entries = data.ListEntries ?? data.ApprovedTags.ApprovedTags;
        var approvedEntries = entries
            .Where(entry => !knownTags.Contains(TagUtil.GetDisplayKey(entry.Tags)))
            .ToList();

        // Existing tag lines reduce the room left: 5 lines give 25 entries, 25 or more lines give
        // the floor of 10, and none gives 30.
        var limit = Math.Max(10, 30 - (data.TagLines?.Count ?? 0));
        // Ties keep the original list order, so the selection is deterministic.
        var selected = approvedEntries
            .Select((entry, index) => (Entry: entry, index, Score: ScoreEntry(entry, allIntervalTokens, rejectedFirstLevels)))
            .OrderByDescending(row => row.Score)
            .ThenBy(row => row.index)
            .Take(limit)
            .Select(row => row.Entry)
            .ToList();

        var tagReferences = new Dictionary<string, string>(data.TagsById, StringComparer.OrdinalIgnoreCase);
        var promptEntries = new List<string>();
        for (var index = 0; index < selected.Count; index++)
        {
            var reference = $"A{index + 1}";
            var tag = TagUtil.GetDisplayKey(selected[index].Tags);
            tagReferences[reference] = tag;
            promptEntries.Add(reference + " " + tag + (selected[index].AllowAdditionalTags ? "" : " | fixed"));
        }
        var fixedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (data.FixedTags != null) fixedTags.UnionWith(data.FixedTags);
        // Fixed status comes from all entries, not only the selected ones, plus any explicitly
        // fixed tags.
        fixedTags.UnionWith(entries.Where(entry => !entry.AllowAdditionalTags).Select(entry => TagUtil.GetDisplayKey(entry.Tags)));

        var someFixed = tagReferences.Values.Any(fixedTags.Contains);
        var canExtend = tagReferences.Values.Any(tag => !fixedTags.Contains(tag));
        var noTags = tagReferences.Count == 0;
        // With no references at all, free text is the only option left, so it is forced on.
        var freeText = data.FreeTextTags || noTags;

        var sectionFlags = new Dictionary<string, bool>
        {
            ["canExtend"] = canExtend,
            ["someFixed"] = someFixed,
            ["noTags"] = noTags,
            ["freeText"] = freeText
        };

        var promptIntervals = new List<AiTagPass2Interval>();
        var descriptions = new List<string>();
        foreach (var (reference, region) in ordered)
        {
            // Neighbours come only from reviewed suggestions within five minutes of the region's
            // edges.
            var before = BeforeNeighbourTag(region.Interval.Start, reviewed);
            var after = AfterNeighbourTag(region.Interval.End, reviewed);

            promptIntervals.Add(new AiTagPass2Interval(reference, region.Interval, region.Note, region.RejectedTag, region.IsGap));
            descriptions.Add(RenderInterval(reference, region, before, after, data.TagsById));
        }

        // Both halves get the same flags and placeholders; tag lines come first, then the new A
        // entries.
        var (system, user) = AiTagPromptBuilder.SplitTemplate(Template.Value);
        var placeholders = new Dictionary<string, string>
        {
            ["language"] = data.Language,
            ["intervals"] = string.Join('\n', descriptions),
            ["tags"] = string.Join('\n', (data.TagLines ?? []).Concat(promptEntries))
        };

        return new AiTagPass2Prompt(
            AiTagPromptTemplate.Render(system, sectionFlags, placeholders),
            AiTagPromptTemplate.Render(user, sectionFlags, placeholders),
            promptIntervals,
            tagReferences,
            data.ApprovedTags,
            fixedTags,
            freeText);
    }

    /// <summary>
    /// Each distinct matching token counts once, weighted by TokenWeight, and comparison ignores
    /// case.
    /// </summary>
    private static int ScoreCombination(string combination, HashSet<string> wanted, Func<string, bool> firstLevelAlreadyRejected)
    {
        var score = AiTagPromptHelper.Tokenize(combination).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(wanted.Contains).Sum(AiTagPromptHelper.TokenWeight);
        if (firstLevelAlreadyRejected(FirstLevel(combination))) score += 100;
        return score;
    }

    private static int ScoreEntry(ApprovedTag entry, HashSet<string> wanted, List<string> rejectedLevels) =>
        ScoreCombination(
            TagUtil.GetDisplayKey(entry.Tags),
            wanted,
            firstLevel => rejectedLevels.Any(rejected => string.Equals(rejected, firstLevel, StringComparison.OrdinalIgnoreCase)));

    /// True when a single covering interval overlaps at least half of the free block.
    private static bool IsCovered(Interval block, IReadOnlyList<Interval> coverage)
    {
        // A block with zero or negative length counts as covered.
        var total = (block.End - block.Start).TotalSeconds;
        if (total <= 0) return true;
        var best = 0.0;
        foreach (var covered in coverage)
        {
            var start = block.Start > covered.Start ? block.Start : covered.Start;
            var end = block.End < covered.End ? block.End : covered.End;
            var overlap = (end - start).TotalSeconds;
            // Only the single largest overlap counts. Non-overlapping intervals give a negative
            // span that never beats 0.
            if (overlap > best) best = overlap;
        }
        // Example: for block 10:00–10:20 (1200 s) and a suggestion 10:05–10:30, the overlap is 900
        // s, which is at least 600 s, so the block is covered. Two suggestions covering 40% each
        // do not cover it.
        return best >= total / 2;
    }

    private static readonly TimeSpan NeighbourGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Picks the reviewed segment that ends closest before the start, within the gap.
    /// AfterNeighbourTag likewise picks the earliest one that starts after the end.
    /// </summary>
    private static string? BeforeNeighbourTag(DateTime start, IReadOnlyList<ParsedSuggestion> reviewed) =>
        reviewed.Where(neighbour => neighbour.End <= start && start - neighbour.End <= NeighbourGap)
            .OrderByDescending(neighbour => neighbour.End).Select(neighbour => neighbour.SuggestedTag.TagCombination)
            .FirstOrDefault();

    private static string? AfterNeighbourTag(DateTime end, IReadOnlyList<ParsedSuggestion> reviewed) =>
        reviewed.Where(neighbour => neighbour.Start >= end && neighbour.Start - end <= NeighbourGap)
            .OrderBy(neighbour => neighbour.Start).Select(neighbour => neighbour.SuggestedTag.TagCombination)
            .FirstOrDefault();

    /// <summary>
    /// Takes the text before the first comma, trimmed, or the whole string when there is no comma.
    /// </summary>
    private static string FirstLevel(string combination) => combination.Split(',')[0].Trim();

    /// <summary>
    /// Does a reverse lookup that returns the first id whose tag matches, ignoring case. A tag with
    /// no id is written as quoted text.
    /// </summary>
    private static string RenderTagRef(string combination, IReadOnlyDictionary<string, string> tagById)
    {
        foreach (var pair in tagById)
        {
            if (string.Equals(pair.Value, combination, StringComparison.OrdinalIgnoreCase))
                return pair.Key;
        }
        return "\"" + combination + "\"";
    }

    /// <summary>
    /// Only the time of day is shown, so ranges that cross midnight lose the date.
    /// </summary>
    private static string Range(Interval interval) =>
        interval.Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "-" +
        interval.End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Flagged regions render as a rejection line. A block reuses its own lines, with the first
    /// word of the first line swapped for the S reference, so "x 09:00-09:30 text" becomes "S2
    /// 09:00-09:30 text".
    /// </summary>
    private static string RenderInterval(string reference, RawInterval region, string? before, string? after, IReadOnlyDictionary<string, string> tagById)
    {
        var suffix = NeighbourSuffix(before, after, tagById);

        if (region.RejectedTag != null)
        {
            var note = string.IsNullOrEmpty(region.Note) ? "" : $" — {region.Note}";
            return $"{reference} {Range(region.Interval)} rejected \"{region.RejectedTag}\"{note}{suffix}";
        }
        var lines = new List<string>(region.Lines ?? []);
        // A region with neither a rejected tag nor lines renders as just its reference and range.
        if (lines.Count == 0) return $"{reference} {Range(region.Interval)}{suffix}";
        var space = lines[0].IndexOf(' ');
        if (space > 0) lines[0] = reference + lines[0][space..];
        lines[0] += suffix;
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Neighbours are shown by tag id where one exists, otherwise as quoted tag text.
    /// </summary>
    private static string NeighbourSuffix(string? before, string? after, IReadOnlyDictionary<string, string> tagById) =>
        (before, after) switch
        {
            (not null, not null) => $"   (before: {RenderTagRef(before, tagById)}, after: {RenderTagRef(after, tagById)})",
            (not null, null) => "   (before: " + RenderTagRef(before, tagById) + ")",
            (null, not null) => "   (after: " + RenderTagRef(after, tagById) + ")",
            _ => ""
        };

    /// <summary>
    /// Flagged regions carry a note, a rejected tag and IsGap, while free blocks carry only their
    /// lines.
    /// </summary>
    private sealed record RawInterval(Interval Interval, string? Note, string? RejectedTag, IReadOnlyList<string>? Lines, bool IsGap = false);
}
