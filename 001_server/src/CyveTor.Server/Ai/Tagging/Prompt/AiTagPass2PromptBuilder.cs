using System.Globalization;
using System.Reflection;

using Oblatix.CyveTor.Server.Ai.Tagging.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// Builds the pass-2 prompt: the flagged pass-1 suggestions (with what they proposed
/// and why) plus the blocks pass 1 left uncovered. Beside the intervals it lists tag
/// REFERENCES (`Tn`/`An` = full tag) for the allowed and selected tags, and renders
/// neighbour tags as such references.
internal static class AiTagPass2PromptBuilder
{
  private const string TemplateResourceName =
    "Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagPass2Prompt.txt";

  /// Neighbour window: pass-1 tags just this close around an interval count as its neighbours.
  private static readonly TimeSpan NeighbourGap = TimeSpan.FromMinutes(5);

  private static readonly Lazy<string> Template = new(() =>
    ResourceHelper.GetStringResourceByFullName(TemplateResourceName, typeof(AiTagPass2PromptBuilder).GetTypeInfo().Assembly)
      // Normalize line endings, so the template renders the same everywhere.
      .Replace("\r\n", "\n"));

  /// A flagged suggestion or an uncovered block, to render as a pass-2 interval.
  private sealed record RawInterval(Interval Interval, string? Note, string? RejectedTag, IReadOnlyList<string>? Lines, bool IsGap = false);

  internal static AiTagPass2Prompt? Build(AiTagPromptData data, ParsedSuggestion[] suggestions)
  {
    var kept = suggestions.Where(s => !s.Flagged).ToList(); // as pass 1 produced them
    // Flagged suggestions count as covering too, so a block under a flagged suggestion is not
    // questioned a second time as an uncovered block.
    var covering = suggestions.Select(s => new Interval(s.Start, s.End)).ToList();

    // Pass 2 questions the DOUBTFUL suggestions (with what they proposed and why) and
    // the blocks pass 1 left uncovered.
    var rawIntervals = new List<RawInterval>();
    foreach (var flagged in suggestions.Where(s => s.Flagged))
      rawIntervals.Add(new RawInterval(new Interval(flagged.Start, flagged.End), flagged.Note, flagged.SuggestedTag.TagCombination, null, IsGap: flagged.IsGap));
    foreach (var block in data.Blocks)
      if (!IsCovered(block.Interval, covering))
        rawIntervals.Add(new RawInterval(block.Interval, null, null, block.Lines));
    // Null tells the caller that pass 2 has nothing to question.
    if (rawIntervals.Count == 0)
      return null; // nothing doubtful to question

    // Interval ids: S1.. over the intervals in chronological order.
    var ordered = rawIntervals.OrderBy(r => r.Interval.Start).Select((r, i) => (Id: $"S{i + 1}", Raw: r)).ToList();

    // Collect all the text to suggest tag candidates from.
    var allIntervalTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var rejectedFirstLevels = new List<string>();
    foreach (var (_, raw) in ordered)
    {
      AiTagPromptHelper.AddTokens(allIntervalTokens, raw.Note);
      if (raw.RejectedTag is not null)
      {
        AiTagPromptHelper.AddTokens(allIntervalTokens, raw.RejectedTag);
        rejectedFirstLevels.Add(FirstLevel(raw.RejectedTag));
      }
      foreach (var line in raw.Lines ?? [])
        AiTagPromptHelper.AddTokens(allIntervalTokens, line);
    }

    var knownTags = new HashSet<string>(data.TagsById.Values, StringComparer.OrdinalIgnoreCase);
    var listEntries = data.ListEntries ?? data.ApprovedTags.ApprovedTags;
    // Entries already present as pass-1 references are left out, so no tag gets both a `Tn` and an
    // `An` code.
    var extendableEntries = listEntries.Where(entry => !knownTags.Contains(entry.Tags.GetDisplayKey())).ToList();

    // Tag budget shrinks as pass-1 tag lines grow, but never below 10. Example: 8 tag lines give
    // 22 entries, and 25 tag lines give 10.
    var cap = Math.Max(10, 30 - (data.TagLines?.Count ?? 0));

    // Ties on score keep the original list order.
    var selectedEntries = extendableEntries
      .Select((entry, index) => (Entry: entry, Index: index, Score: ScoreEntry(entry, allIntervalTokens, rejectedFirstLevels)))
      .OrderByDescending(x => x.Score)
      .ThenBy(x => x.Index)
      .Take(cap)
      .Select(x => x.Entry)
      .ToList();
    // Tag references: the pass-1 references first, then the selected list entries as `An` codes.
    var tagsById = new Dictionary<string, string>(data.TagsById, StringComparer.OrdinalIgnoreCase); // pass-1 reference tags are allowed
    var extendLines = new List<string>();
    var fixedTags = data.FixedTags is not null
      ? new HashSet<string>(data.FixedTags, StringComparer.OrdinalIgnoreCase)
      : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < selectedEntries.Count; i++)
    {
      var id = $"A{i + 1}";
      var tag = selectedEntries[i].Tags.GetDisplayKey();
      tagsById[id] = tag;
      extendLines.Add($"{id} {tag}{(selectedEntries[i].AllowAdditionalTags ? "" : " | fixed")}");
    }
    // All non-extendable list entries count as fixed, not just the selected ones, so a pass-1
    // reference to such a tag is also fixed.
    fixedTags.UnionWith(listEntries.Where(entry => !entry.AllowAdditionalTags).Select(entry => entry.Tags.GetDisplayKey()));

    var someFixed = tagsById.Values.Any(fixedTags.Contains);
    var canExtend = tagsById.Values.Any(tag => !fixedTags.Contains(tag));
    var noTags = tagsById.Count == 0;
    var freeText = data.FreeTextTags || noTags; // pass 2 has nothing to choose from

    // Render the intervals with their neighbour tags (references from the pass-1
    // suggestions):
    //   S1 14:05-14:20   (before: T1, after: A1)
    var orderedItems = new List<AiTagPass2Interval>();
    var blockLines = new List<string>();
    foreach (var (id, raw) in ordered)
    {
      // Neighbours come only from unflagged suggestions; a suggestion ending exactly at the
      // interval start counts, with a gap of zero.
      var beforeTag = BeforeNeighbourTag(raw.Interval.Start, kept);
      var afterTag = AfterNeighbourTag(raw.Interval.End, kept);
      orderedItems.Add(new AiTagPass2Interval(id, raw.Interval, raw.Note, raw.RejectedTag, raw.IsGap));
      // Neighbours resolve against the pass-1 references only, so they render as `Tn` codes or
      // quoted literals.
      blockLines.Add(RenderInterval(id, raw, beforeTag, afterTag, data.TagsById));
    }

    var (system, user) = AiTagPromptBuilder.SplitTemplate(Template.Value);
    var values = new Dictionary<string, bool>
    {
      ["canExtend"] = canExtend,
      ["someFixed"] = someFixed,
      ["noTags"] = noTags,
      ["freeText"] = freeText
    };
    var parameters = new Dictionary<string, string>
    {
      ["language"] = data.Language,
      ["intervals"] = string.Join('\n', blockLines),
      ["tags"] = string.Join('\n', (data.TagLines ?? []).Concat(extendLines))
    };
    var systemInstruction = AiTagPromptTemplate.Render(system, values, parameters);
    var user2 = AiTagPromptTemplate.Render(user, values, parameters);

    // The returned references include the `An` codes, so pass-2 answers can be mapped back to full
    // tags.
    return new AiTagPass2Prompt(systemInstruction, user2, orderedItems, tagsById, data.ApprovedTags, fixedTags, freeText);
  }

  /// How strongly an entry's tag combination matches an interval and the pass-1
  /// suggestions: a weighted sum over the combination's distinct tokens that occur in
  /// those texts. Entries that continue a rejected tag get a large bonus - that is
  /// where pass 2 usually corrects.
  private static int ScoreCombination(string combination, HashSet<string> tokens, Func<string, bool> matchesRejectedFirstLevel)
  {
    // Distinct, so a token repeated in the combination is weighted once.
    var score = AiTagPromptHelper.Tokenize(combination)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .Where(tokens.Contains)
      .Sum(AiTagPromptHelper.TokenWeight);
    // Example: rejected "Dev, Backend" has first level "Dev", so the entry "Dev, Frontend" gets
    // 100 plus its token weights.
    if (matchesRejectedFirstLevel(FirstLevel(combination)))
      score += 100;
    return score;
  }

  private static int ScoreEntry(ApprovedTag entry, HashSet<string> intervalTokens, List<string> rejectedLevels)
    => ScoreCombination(entry.Tags.GetDisplayKey(), intervalTokens, firstLevel =>
         rejectedLevels.Any(level => string.Equals(level, firstLevel, StringComparison.OrdinalIgnoreCase)));

  /// Does a single covering interval cover at least half of the block?
  private static bool IsCovered(Interval block, IReadOnlyList<Interval> coveringIntervals)
  {
    var total = (block.End - block.Start).TotalSeconds;
    // Zero-length or inverted blocks count as covered and are never sent to pass 2.
    if (total <= 0)
      return true;

    var coveredSeconds = 0d;
    foreach (var covering in coveringIntervals)
    {
      var overlapStart = block.Start > covering.Start ? block.Start : covering.Start;
      var overlapEnd = block.End < covering.End ? block.End : covering.End;
      var seconds = (overlapEnd - overlapStart).TotalSeconds;
      if (seconds > coveredSeconds)
        coveredSeconds = seconds;
    }

    // Only the largest single overlap counts; overlaps from different suggestions are not added
    // up. Example: block 10:00-10:20 (1200 s) under two suggestions of 8 minutes each gives 480 s,
    // below 600 s, so the block is uncovered. A suggestion outside the block gives a negative
    // overlap and never raises the maximum.
    return coveredSeconds >= total / 2;
  }

  /// The pass-1 suggestion just before the interval (within NeighbourGap), or null.
  private static string? BeforeNeighbourTag(DateTime start, IReadOnlyList<ParsedSuggestion> suggestions)
    => suggestions.Where(s => s.End <= start && start - s.End <= NeighbourGap)
      .OrderByDescending(s => s.End)
      .Select(s => s.SuggestedTag.TagCombination)
      .FirstOrDefault();

  /// The pass-1 suggestion just after the interval (within NeighbourGap), or null.
  private static string? AfterNeighbourTag(DateTime end, IReadOnlyList<ParsedSuggestion> suggestions)
    => suggestions.Where(s => s.Start >= end && s.Start - end <= NeighbourGap)
      .OrderBy(s => s.Start)
      .Select(s => s.SuggestedTag.TagCombination)
      .FirstOrDefault();

  /// <summary>
  /// Text before the first comma, trimmed; a combination without a comma is returned whole.
  /// </summary>
  private static string FirstLevel(string tagCombination) => tagCombination.Split(',')[0].Trim();

  /// Reference for a tag: its code when `tagsById` knows it, else a quoted literal.
  private static string RenderTagRef(string tagCombination, IReadOnlyDictionary<string, string> tagsById)
  {
    // The first case-insensitive match in enumeration order wins.
    foreach (var pair in tagsById)
      if (string.Equals(pair.Value, tagCombination, StringComparison.OrdinalIgnoreCase))
        return pair.Key;
    return $"\"{tagCombination}\"";
  }

  private static string Range(Interval interval) =>
    $"{interval.Start.ToString("HH:mm", CultureInfo.InvariantCulture)}-{interval.End.ToString("HH:mm", CultureInfo.InvariantCulture)}";

  /// One interval for the prompt, with its neighbour tags after the times:
  /// `S1 14:05-14:20   (before: T1, after: A1)`. Rejected intervals show the pass-1 tag
  /// and its note:
  ///   S2 09:30-10:10 rejected "Dev" — ...   (before: T1)
  /// Block intervals replace their label with `Sn` and keep their continuation lines.
  private static string RenderInterval(string id, RawInterval raw, string? beforeTag, string? afterTag, IReadOnlyDictionary<string, string> tagsById)
  {
    var neighbours = NeighbourSuffix(beforeTag, afterTag, tagsById);
    // Flagged intervals render from their rejected tag and note; they carry no block lines.
    if (raw.RejectedTag is not null)
    {
      var noteSuffix = string.IsNullOrEmpty(raw.Note) ? "" : $" — {raw.Note}";
      return $"{id} {Range(raw.Interval)} rejected \"{raw.RejectedTag}\"{noteSuffix}{neighbours}";
    }

    var lines = new List<string>(raw.Lines ?? []);
    if (lines.Count == 0)
      return $"{id} {Range(raw.Interval)}{neighbours}";

    // The first word (the block's label) is replaced by the interval id. Without a space after a
    // non-empty label, the line keeps its label and only gets the neighbour suffix.
    var space = lines[0].IndexOf(' ');
    if (space > 0)
      lines[0] = id + lines[0][space..];
    lines[0] += neighbours;
    return string.Join('\n', lines);
  }

  private static string NeighbourSuffix(string? beforeTag, string? afterTag, IReadOnlyDictionary<string, string> tagsById)
    => beforeTag is not null && afterTag is not null ? $"   (before: {RenderTagRef(beforeTag, tagsById)}, after: {RenderTagRef(afterTag, tagsById)})"
      : beforeTag is not null ? $"   (before: {RenderTagRef(beforeTag, tagsById)})"
      : afterTag is not null ? $"   (after: {RenderTagRef(afterTag, tagsById)})"
      : "";
}
