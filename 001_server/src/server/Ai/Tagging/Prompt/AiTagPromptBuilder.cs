using System.Text;
using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.History;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Assembles the whole AI-tagging prompt for one user's day from the day reader, the calendar reader,
/// the (noise-folded) tag profile, the approved and imported tags, the prompt template and the language
/// setting. The vocabulary lists approved tags only, each with an id (T1…) that is stable within the
/// prompt. The day is rendered as enriched blocks, cut into sections at gaps; a gap that a meeting
/// fills becomes a virtual block (G1…). Confirmed intervals get tagging-context headings, and calendar
/// meetings are anchored at the block they belong to.
/// </summary>
public class AiTagPromptBuilder
{
    /// <summary>
    /// Days of past tagging history that back the profile vocabulary.
    /// Shorter would under-cover slow-recurring tags.
    /// Longer would let stale work anchor the current day.
    /// </summary>
    private const int HistoryDays = 30;

    /// <summary>
    /// Most profile lines per activity kind in the prompt.
    /// The strongest link plus a few dated alternatives, so a tag can be told apart
    /// from one that only shares an account or client.
    /// </summary>
    private const int MaxProfileSignalsPerKind = 8;

    private readonly AiTagDayReader _dayReader;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IApprovedTagsContainerReader _approvedTagsContainerReader;
    private readonly IExternalSourceTagsReader _externalSourceTagsReader;
    private readonly AiTagCalendarReader _calendarReader;
    private readonly TagProfileReader _tagProfileReader;
    private readonly ProductivityCategoryLookup _productivityCategoryLookup;
    private readonly Microsoft.Extensions.Logging.ILogger<AiTagPromptBuilder> _logger;

    private static readonly TimeSpan MinProfileDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SectionBreakGap = AiTagPromptHelper.AwayGap;
    private static readonly TimeSpan MinProductivityFlip = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Where the prompt template lives inside the assembly.
    /// </summary>
    private const string TemplateResourceName = "Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagSystemPrompt.txt";

    /// <summary>
    /// Separates the template's system part from its user part.
    /// </summary>
    private const string UserPartMarker = "\n#user\n";

    /// <summary>
    /// The prompt template text, loaded once with normalized line endings.
    /// </summary>
    private static readonly Lazy<string> Template = new(() =>
        ResourceHelper.GetStringResourceByFullName(TemplateResourceName, typeof(AiTagPromptBuilder).Assembly)
            .Replace("\r\n", "\n"));

    public AiTagPromptBuilder(
        AiTagDayReader dayReader,
        GlobalAppSettings globalAppSettings,
        IApprovedTagsContainerReader approvedTagsContainerReader,
        IExternalSourceTagsReader externalSourceTagsReader,
        AiTagCalendarReader calendarReader,
        TagProfileReader tagProfileReader,
        ProductivityCategoryLookup productivityCategoryLookup,
        Microsoft.Extensions.Logging.ILogger<AiTagPromptBuilder> logger)
    {
        _dayReader = dayReader;
        _globalAppSettings = globalAppSettings;
        _approvedTagsContainerReader = approvedTagsContainerReader;
        _externalSourceTagsReader = externalSourceTagsReader;
        _calendarReader = calendarReader;
        _tagProfileReader = tagProfileReader;
        _productivityCategoryLookup = productivityCategoryLookup;
        _logger = logger;
    }

    /// <summary>
    /// Reads one user's day and builds its prompt plus the block refs the model's answer refers to.
    /// </summary>
    public async Task<AiTagPromptData> BuildAsync(int userId, DateOnly date, CancellationToken cancellationToken)
    {
        var (dayStart, dayEnd) = AiTagPromptHelper.DayBounds(date, _globalAppSettings.GetSnapshot());
        var meetings = await _calendarReader.GetMeetingsAsync(userId, dayStart, dayEnd, cancellationToken)
            .ConfigureAwait(false);
        // M numbers are list positions plus one in start order. MeetingRef, MeetingLine and the
        // MEETINGS list all rely on this order.
        var sortedMeetings = meetings.OrderBy(m => m.StartTime).ToList();

        ResolvedClassifications classifications;
        try
        {
            // If classifications fail to load, the day is built without them. Cancellation still
            // propagates.
            classifications = await _productivityCategoryLookup.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "[ai-tag] could not load category/productivity classifications");
            classifications = ResolvedClassifications.Empty;
        }

        var day = await _dayReader.GetDayAsync(dayStart, dayEnd, classifications, userId, readTags: true,
                cancellationToken)
            .ConfigureAwait(false);
        // History runs from 30 days before dayStart up to dayStart, so the day being tagged is
        // excluded.
        var profiles = await _tagProfileReader.GetAsync(
                dayStart.AddDays(-HistoryDays), dayStart, classifications,
                MaxProfileSignalsPerKind, userId, cancellationToken)
            .ConfigureAwait(false);
        var fold = TagProfileNoiseFilter.Fold(profiles, MinProfileDuration);
        var vocabularyProfiles = AiTagProfileProjection.Project(fold.Profiles);
        // Imported tags (external-source reports) join the approved list only when their combination
        // is approved; they become fixed entries and are kept apart from the admin grants.
        var approvedTags = await _approvedTagsContainerReader.GetAsync(userId, cancellationToken)
            .ConfigureAwait(false);
        Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading.RecentTag[] importedTags;
        try
        {
            // If external-source tags are unavailable, the build continues with admin grants only.
            // Cancellation still propagates.
            importedTags = await _externalSourceTagsReader.GetAsync(userId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "[ai-tag] could not read external-source tags");
            importedTags = [];
        }

        var approvedTagPrefixes = new List<ApprovedTag>(approvedTags.ApprovedTags);
        var knownKeys = approvedTagPrefixes
            .Select(entry => entry.Tags.GetDisplayKey())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var importedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var imported in importedTags)
        {
            var importedKey = imported.Tags.GetDisplayKey();
            // An imported tag whose combination is not approved is dropped entirely.
            if (!approvedTags.IsApprovedTagCombination(importedKey))
            {
                continue;
            }

            importedKeys.Add(importedKey);
            // Add returns false for a key already granted by an admin, so no second entry is
            // created. The key still counts as imported.
            if (knownKeys.Add(importedKey))
            {
                approvedTagPrefixes.Add(new ApprovedTag(imported.Tags, AllowAdditionalTags: false));
            }
        }

        // A combination that was also imported is forced to AllowAdditionalTags false, even when
        // the admin grant allowed more. It then lands in fixedTags.
        approvedTagPrefixes = approvedTagPrefixes
            .Select(entry => importedKeys.Contains(entry.Tags.GetDisplayKey()) ? new ApprovedTag(entry.Tags, false) : entry)
            .ToList();
        var fixedTags = approvedTagPrefixes
            .Where(entry => !entry.AllowAdditionalTags)
            .Select(entry => entry.Tags.GetDisplayKey())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each entry goes to exactly one of the two grant lists, decided by importedKeys.
        var approvedGrants = approvedTagPrefixes
            .Where(entry => !importedKeys.Contains(entry.Tags.GetDisplayKey()))
            .ToList();
        var importedGrants = approvedTagPrefixes
            .Where(entry => importedKeys.Contains(entry.Tags.GetDisplayKey()))
            .ToList();

        var vocabulary = new List<(string Id, string Tag, AiTagProfileModel? Profile)>();
        var idByTag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void AddVocabularyEntry(string tag, AiTagProfileModel? profile)
        {
            // Blank, repeated (case-insensitive) and non-approved tags are dropped. Ids stay dense
            // T1…Tn in insertion order: profiles first, then fold leftovers, confirmed tags, and
            // finally grants.
            if (string.IsNullOrWhiteSpace(tag) || idByTag.ContainsKey(tag) || !approvedTags.IsApprovedTagCombination(tag))
            {
                return;
            }

            var id = "T" + (vocabulary.Count + 1);
            vocabulary.Add((id, tag, profile));
            idByTag[tag] = id;
        }

        foreach (var profile in vocabularyProfiles)
        {
            AddVocabularyEntry(profile.Tag, profile);
        }

        foreach (var profiled in fold.Other?.Tags ?? [])
        {
            // Tags the noise fold set aside still join the vocabulary, without a profile.
            AddVocabularyEntry(profiled, null);
        }

        // This counts only history-derived tags. Confirmed tags of the day are added after the
        // count.
        var historyCount = vocabulary.Count;
        foreach (var confirmed in day.Confirmed)
        {
            AddVocabularyEntry(confirmed.Tag, null);
        }

        var taggableBlocks = day.Blocks.Select(b => AiTagPromptHelper.EnrichBlock(b, day.Windows)).ToList();

        var historicalVocabularyCount = vocabulary.Count;

        // Cold start needs no profile tags, no admin grants and at most two confirmed tags.
        // Clearing also resets the numbering, so grant ids start again at T1. Headings of
        // confirmed intervals then fall back to the raw tag text.
        if (historyCount == 0 && approvedTags.ApprovedTags.Count == 0 && historicalVocabularyCount <= 2)
        {
            // Too little history to trust the vocabulary: send none, let the model classify from raw data.
            vocabulary.Clear();
            idByTag.Clear();
            historicalVocabularyCount = 0;
        }

        // Admin and imported grants join the vocabulary through the same entry point.
        var approvedVocabulary = AiTagPromptHelper.BuildApprovedVocabulary(approvedGrants, importedGrants,
            taggableBlocks, AddVocabularyEntry);
        var coldStart = historicalVocabularyCount == 0 && approvedTags.ApprovedTags.Count == 0;

        var blockIntervals = taggableBlocks.Select(b => new Interval(b.Start, b.End)).ToList();
        var gapResolvedMeetings = GapResolvedMeetings(blockIntervals, sortedMeetings);
        var meetingAnchor = MeetingAnchors(blockIntervals, sortedMeetings, gapResolvedMeetings);
        var blocks = new List<AiTagBlockRef>();
        var untaggedBlocks = new List<EnrichedBlock>();
        var virtualBlocks = new List<AiTagBlockRef>();
        var dayLines = new List<string>();
        var dayShowsMeetings = false;
        var gapCount = 0;
        var sectionIndex = 0;
        Interval? lastEnd = null;
        string? lastProductivity = null;
        var productivityPrinted = false;
        Day.TagInterval? printedTagContext = null;
        var firstTagContext = true;
        var anyTagContext = false;

        for (var i = 0; i < taggableBlocks.Count; i++)
        {
            var block = taggableBlocks[i];
            var cleaned = blockIntervals[i];
            // The first block has no predecessor, so the day never opens with a gap line.
            if (lastEnd != null && cleaned.Start - lastEnd.Value.End >= SectionBreakGap)
            {
                gapCount++;
                var gap = new Interval(lastEnd.Value.End, cleaned.Start);
                var gapLabel = AiTagPromptHelper.FormatDuration(gap.End - gap.Start);
                // This must stay the same test as in GapResolvedMeetings. Otherwise a meeting
                // could be named both at the gap and at an anchor block, or at neither.
                var gapMeeting = CoveringMeeting(gap, sortedMeetings);
                if (gapMeeting != null)
                {
                    // A meeting fills the gap but no activity covers it: it becomes a virtual block
                    // with its own G-numbering and a line naming the meeting.
                    var virtualId = "G" + (virtualBlocks.Count + 1);
                    var virtualRef = new AiTagBlockRef(virtualId, gap, sectionIndex, null);
                    virtualBlocks.Add(virtualRef);
                    var meetingRef = MeetingRef(sortedMeetings, gapMeeting);
                    // The virtual block keeps the section index of the blocks before the gap,
                    // because the increment follows. It carries no block lines.
                    dayLines.Add($"-- {virtualId} {gap.Start:HH\\:mm} {gapLabel} away — {meetingRef} --");
                }
                else
                {
                    dayLines.Add(AiTagPromptHelper.AwayLine(gap));
                }

                sectionIndex++;
            }

            // The confirmed interval covering the block decides the tagging context this block opens under.
            var tagContext = Day.TagInterval.Assigned(cleaned.Start, cleaned.End, day.Confirmed);
            // A heading opens whenever the covering confirmed interval changes, compared by
            // reference, so two adjacent confirmed intervals with equal values still get separate
            // headings. On the first block an untagged heading is forced when the day has
            // confirmed intervals, so the opening untagged stretch is never read as part of a
            // tagged one.
            if (!ReferenceEquals(tagContext, printedTagContext) || (firstTagContext && tagContext == null && day.Confirmed.Count > 0))
            {
                dayLines.Add(tagContext == null
                    ? $"--- {cleaned.Start:HH\\:mm} untagged ---"
                    : TaggedHeading(tagContext, idByTag));
                // Every context heading starts a new section, just as a gap does. ExampleSpan
                // therefore never quotes a span that crosses a context change.
                sectionIndex++;
                printedTagContext = tagContext;
                anyTagContext |= tagContext != null;
            }

            if (block.Productivity is { } productivity)
            {
                // A new productivity run starts only when it lasts long enough; its line shows only in
                // untagged stretches.
                if (!string.Equals(productivity, lastProductivity, StringComparison.OrdinalIgnoreCase)
                    && AiTagPromptHelper.FlipRunSeconds(taggableBlocks, i, productivity) >=
                    MinProductivityFlip.TotalSeconds)
                {
                    lastProductivity = productivity;
                    productivityPrinted = false;
                }

                // A run that begins inside a tagged stretch stays unprinted until its first
                // untagged block.
                if (tagContext == null && !productivityPrinted
                    && string.Equals(productivity, lastProductivity, StringComparison.OrdinalIgnoreCase))
                {
                    dayLines.Add("-- " + productivity.ToLowerInvariant() + " --");
                    productivityPrinted = true;
                }
            }

            // Meetings anchored at this block print here, after any section break, context and
            // productivity lines; meetings resolved at a gap were named there already.
            if (meetingAnchor.TryGetValue(i, out var anchoredMeetings))
            {
                foreach (var anchored in anchoredMeetings)
                {
                    dayLines.Add(MeetingLine(sortedMeetings, anchored));
                    dayShowsMeetings = true;
                }
            }

            // Only untagged blocks get B ids and refs for the model to answer about. Blocks inside
            // a tagged context are indented context without an id.
            if (tagContext == null)
            {
                var id = "B" + (blocks.Count + 1);
                // The count is taken after meeting lines are added, so a ref holds only the
                // block's own lines.
                var lineCount = dayLines.Count;
                AiTagPromptHelper.AppendBlockLines(dayLines, id, "", block, cleaned);
                blocks.Add(new AiTagBlockRef(id, cleaned, sectionIndex, dayLines.Skip(lineCount).ToList()));
                untaggedBlocks.Add(block);
            }
            else
            {
                AiTagPromptHelper.AppendBlockLines(dayLines, null, "  ", block, cleaned);
            }

            // lastEnd advances on tagged blocks too. Gaps are therefore measured between all
            // blocks, as GapResolvedMeetings measures them.
            lastEnd = cleaned;
            firstTagContext = false;
        }

        var tagLines = ComposeTagLines(vocabulary, fixedTags);
        var language = AiTagPromptHelper.DisplayLanguageName(_globalAppSettings, userId);
        // This counts admin grants only. Imported tags were appended to a copy of the list.
        var hasGrantedTags = approvedTags.ApprovedTags.Count > 0;
        var values = new AiTagPromptVariables(
            coldStart,
            historicalVocabularyCount > 0,
            hasGrantedTags,
            approvedVocabulary.AnyExtensible,
            vocabulary.Any(v => fixedTags.Contains(v.Tag)),
            anyTagContext,
            sortedMeetings.Count > 0,
            dayShowsMeetings,
            virtualBlocks.Count > 0,
            language,
            date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            blocks.Count > 0 ? blocks[^1].Id : "B1",
            "",
            "",
            "");

        values = WithExample(values, vocabulary, blocks, untaggedBlocks, historicalVocabularyCount, approvedVocabulary);
        var (systemPrompt, rulesText) = Render(values);
        var userPrompt = ComposeUserPrompt(date, tagLines, vocabulary.Count, dayLines, historicalVocabularyCount,
            approvedVocabulary, sortedMeetings, rulesText);
        _logger.LogInformation(
            "[ai-tag] prompt build: {Blocks} taggable blocks, {Gaps} gaps, {Tags} vocabulary tags ({AdminShown} of {AdminTotal} allowed, {ImportedShown} of {ImportedTotal} imported), prompt {Kb} KB",
            blocks.Count, gapCount, vocabulary.Count,
            approvedVocabulary.AdminShown, approvedVocabulary.AdminTotal, approvedVocabulary.ImportedShown,
            approvedVocabulary.ImportedTotal,
            userPrompt.Length / 1024);
        return new AiTagPromptData(
            systemPrompt,
            userPrompt,
            blocks,
            vocabulary.ToDictionary(v => v.Id, v => v.Tag, StringComparer.OrdinalIgnoreCase),
            blocks.Select(b => b.Interval).ToArray(),
            approvedTags,
            virtualBlocks,
            Continuations(day.Windows, blockIntervals, day.Confirmed),
            tagLines,
            language,
            approvedTagPrefixes,
            fixedTags,
            coldStart);
    }

    /// <summary>
    /// The first calendar meeting (in start order) that overlaps a gap for at least half of the gap's
    /// span, or null when the gap carries no such meeting.
    /// </summary>
    private static AiTagMeeting? CoveringMeeting(Interval gap, List<AiTagMeeting> meetings)
    {
        foreach (var meeting in meetings)
        {
            var overlapStart = gap.Start > meeting.StartTime ? gap.Start : meeting.StartTime;
            var overlapEnd = gap.End < meeting.EndTime ? gap.End : meeting.EndTime;
            // A meeting that misses the gap gives a negative overlap and fails. Example: in a
            // 40-minute gap, a meeting covering 20 minutes of it qualifies.
            if ((overlapEnd - overlapStart).TotalSeconds >= (gap.End - gap.Start).TotalSeconds / 2)
            {
                return meeting;
            }
        }

        return null;
    }

    /// <summary>
    /// Meetings that fill at least half of a gap ≥ <see cref="SectionBreakGap"/> between two
    /// neighbour blocks — the same condition that turns such a gap into a virtual block. These are
    /// named at the gap instead of at an anchor block. Each gap yields at most one meeting.
    /// </summary>
    internal static HashSet<AiTagMeeting> GapResolvedMeetings(
        IReadOnlyList<Interval> blockIntervals, List<AiTagMeeting> meetings)
    {
        var resolved = new HashSet<AiTagMeeting>();
        Interval? lastEnd = null;
        foreach (var interval in blockIntervals)
        {
            if (lastEnd != null)
            {
                var prev = lastEnd.Value;
                if (interval.Start - prev.End >= SectionBreakGap)
                {
                    var gapMeeting = CoveringMeeting(new Interval(prev.End, interval.Start), meetings);
                    if (gapMeeting != null)
                    {
                        resolved.Add(gapMeeting);
                    }
                }
            }

            lastEnd = interval;
        }

        return resolved;
    }

    /// <summary>
    /// Anchors each calendar entry that is not gap-resolved at the first block that starts at or after
    /// the meeting's start, or that holds at least half of the meeting. Entries with no such block are
    /// left out of the map.
    /// </summary>
    internal static Dictionary<int, List<AiTagMeeting>> MeetingAnchors(
        IReadOnlyList<Interval> blockIntervals, List<AiTagMeeting> meetings, HashSet<AiTagMeeting> gapResolved)
    {
        var anchor = new Dictionary<int, List<AiTagMeeting>>();
        foreach (var meeting in meetings)
        {
            // Gap-resolved meetings are already named on their virtual-block line, so they are
            // skipped here to name each meeting only once.
            if (gapResolved.Contains(meeting))
            {
                continue;
            }

            for (var b = 0; b < blockIntervals.Count; b++)
            {
                var block = blockIntervals[b];
                var overlapStart = block.Start > meeting.StartTime ? block.Start : meeting.StartTime;
                var overlapEnd = block.End < meeting.EndTime ? block.End : meeting.EndTime;
                // Doubling the overlap in ticks avoids halving the meeting length with rounding.
                // Example: a 60-minute meeting with 30 minutes inside a block anchors there. A
                // meeting that misses the block gives a negative overlap and never counts.
                var spilled = (overlapEnd - overlapStart).Ticks * 2 >= (meeting.EndTime - meeting.StartTime).Ticks;
                // A meeting that starts after every block and overlaps none by half is not
                // anchored. It is then named only in the MEETINGS list.
                if (block.Start >= meeting.StartTime || spilled)
                {
                    if (!anchor.TryGetValue(b, out var atBlock))
                    {
                        anchor[b] = atBlock = [];
                    }

                    atBlock.Add(meeting);
                    // Each meeting anchors at one block only, the earliest block that qualifies.
                    break;
                }
            }
        }

        return anchor;
    }

    private static string MeetingRef(List<AiTagMeeting> meetings, AiTagMeeting meeting) =>
        $"M{meetings.IndexOf(meeting) + 1} \"{meeting.Title}\"";

    private static string MeetingLine(List<AiTagMeeting> meetings, AiTagMeeting meeting) =>
        $"( M{meetings.IndexOf(meeting) + 1} {meeting.StartTime:HH\\:mm}-{meeting.EndTime:HH\\:mm} " +
        $"\"{meeting.Title}\" )";

    /// <summary>
    /// Gaps under a minute between the day's activity and its blocks and confirmed tags, each paired
    /// with the confirmed tag that ends right before it or, failing that, starts right after it.
    /// Gaps with no such neighbour are left out.
    /// </summary>
    internal static IReadOnlyList<AiTagContinuation> Continuations(
        IReadOnlyList<AiTagWindow> windows,
        IReadOnlyList<Interval> blocks,
        IReadOnlyList<Day.TagInterval> confirmed)
    {
        var activity = CoverageMath.Merge(windows.Select(w => new Interval(w.StartTime, w.EndTime)));
        var observations = blocks.Concat(confirmed.Select(t => new Interval(t.StartTime, t.EndTime)));
        var result = new List<AiTagContinuation>();
        foreach (var gap in CoverageMath.Gaps(activity, observations))
        {
            // Only gaps shorter than 60 seconds become continuations.
            if ((gap.End - gap.Start).TotalSeconds >= 60)
            {
                continue;
            }

            // A confirmed tag that ends where the gap starts is preferred over one that starts
            // where the gap ends.
            var adjacent = confirmed.FirstOrDefault(t => t.EndTime == gap.Start)
                           ?? confirmed.FirstOrDefault(t => t.StartTime == gap.End);
            if (adjacent != null)
            {
                result.Add(new AiTagContinuation(gap, adjacent));
            }
        }

        return result;
    }

    /// <summary>
    /// The tagging-context heading of a confirmed interval; the id comes from the vocabulary when the
    /// tag has one, and the notes ride along when present.
    /// </summary>
    private static string TaggedHeading(Day.TagInterval tag, Dictionary<string, string> idByTag)
    {
        // A tag outside the vocabulary shows its raw text instead of an id.
        var id = idByTag.TryGetValue(tag.Tag, out var known) ? known : tag.Tag;
        var notes = string.IsNullOrWhiteSpace(tag.Notes) ? "" : $" | {tag.Notes}";
        return $"--- {tag.StartTime:HH\\:mm}-{tag.EndTime:HH\\:mm} tagged: {id}{notes} ---";
    }

    /// <summary>
    /// One line per vocabulary entry: its profile line, or its id and tag when it has no profile.
    /// </summary>
    private static List<string> ComposeTagLines(
        List<(string Id, string Tag, AiTagProfileModel? Profile)> vocabulary,
        IReadOnlySet<string> fixedTags)
    {
        var tagLines = new List<string>();
        var commonTokens = AiTagPromptHelper.CommonSignalTokens(vocabulary.Select(v => v.Profile));
        foreach (var (id, tag, profile) in vocabulary)
        {
            var line = profile == null
                ? $"{id} {tag}"
                : AiTagPromptHelper.ProfileLine(id, tag, profile, commonTokens);

            if (fixedTags.Contains(tag))
            {
                // Combinations that allow no additional tags are marked fixed.
                line += " | fixed";
            }

            tagLines.Add(line);
        }

        return tagLines;
    }

    private static string ComposeUserPrompt(
        DateOnly date,
        List<string> tagLines,
        int vocabularyCount,
        List<string> dayLines,
        int historyCount,
        ApprovedVocabulary approved,
        List<AiTagMeeting> meetings,
        string rules)
    {
        var b = new StringBuilder();
        b.Append(AiTagPromptHelper.TagsHeader(historyCount, approved)).Append('\n');
        // This checks the final vocabulary, grants included, so the note appears only when nothing
        // at all was listed.
        if (vocabularyCount == 0)
        {
            b.Append("(no tags yet — cold start)").Append('\n');
        }

        foreach (var line in tagLines)
        {
            b.Append(line).Append('\n');
        }

        b.Append('\n');
        if (meetings.Count > 0)
        {
            b.Append("## MEETINGS (my calendar today)").Append('\n');
            for (var i = 0; i < meetings.Count; i++)
            {
                b.Append($"M{i + 1} {meetings[i].StartTime:HH\\:mm}-{meetings[i].EndTime:HH\\:mm} {meetings[i].Title}")
                    .Append('\n');
            }

            b.Append('\n');
        }

        b.Append("## DAY " + date.ToString("yyyy-MM-dd ddd", System.Globalization.CultureInfo.InvariantCulture))
            .Append('\n');
        if (dayLines.Count == 0)
        {
            b.Append("(no activity recorded)").Append('\n');
        }

        foreach (var line in dayLines)
        {
            b.Append(line).Append('\n');
        }

        b.Append('\n');
        b.Append(rules).Append('\n');
        return b.ToString();
    }

    /// <summary>
    /// Worked example: the tag id quoted in the example (the best match for the example span when an
    /// extensible admin grant is the only source, otherwise a fixed position in the vocabulary), its
    /// tag, and the dominant category of the example span.
    /// </summary>
    private static AiTagPromptVariables WithExample(
        AiTagPromptVariables variables,
        List<(string Id, string Tag, AiTagProfileModel? Profile)> vocabulary,
        List<AiTagBlockRef> blocks,
        List<EnrichedBlock> taggableBlocks,
        int historyCount,
        ApprovedVocabulary approved)
    {
        var (exampleFrom, exampleTo) = ExampleSpan(blocks);
        // The B1–B4 placeholder from an empty block list matches no block, so no example blocks
        // are taken.
        var exampleBlocks = blocks.Count == 0
            ? new List<EnrichedBlock>()
            : ExampleBlocks(taggableBlocks, exampleFrom, exampleTo).ToList();
        // The extension example applies only when admin grants exist, nothing came from history,
        // and at least one grant is extensible.
        var extensionExample = approved.AdminTotal > 0 && historyCount == 0 && approved.AnyExtensible;
        var exampleTagId = exampleBlocks.Count == 0
            ? null
            : AiTagPromptHelper.BestMatchingTagId(vocabulary, exampleBlocks,
                extensionExample ? approved.FixedTags : null);
        // Outside the extension case the id sits at a fixed position. Example: with 3 tags it is
        // T3, and with 20 tags it is T7. An empty vocabulary gives T0, and the tag falls back to
        // "Acme".
        var exampleId = !extensionExample
            ? "T" + Math.Min(7, vocabulary.Count)
            : exampleTagId ?? "T1";
        return variables with
        {
            ExampleTagId = exampleId,
            ExampleTag = vocabulary.Count > 0 ? vocabulary.First(v => v.Id == exampleId).Tag : "Acme",
            ExampleTask = ExampleTask(exampleBlocks)
        };
    }

    private static IEnumerable<EnrichedBlock> ExampleBlocks(
        List<EnrichedBlock> taggableBlocks,
        string exampleFrom,
        string exampleTo)
    {
        // Ids parse back to list positions, so "B12" gives index 11. This holds because B ids are
        // numbered densely in the same order that untaggedBlocks is filled.
        var first = int.Parse(exampleFrom[1..], System.Globalization.CultureInfo.InvariantCulture) - 1;
        var last = int.Parse(exampleTo[1..], System.Globalization.CultureInfo.InvariantCulture) - 1;
        return taggableBlocks.Skip(first).Take(last - first + 1);
    }

    /// <summary>
    /// The span the example quotes: the longest run of up to four consecutive blocks within one
    /// section, the earliest one on a tie; B1–B4 when there are no blocks.
    /// </summary>
    internal static (string From, string To) ExampleSpan(IReadOnlyList<AiTagBlockRef> blocks)
    {
        if (blocks.Count == 0)
        {
            return ("B1", "B4");
        }

        var bestFrom = 0;
        var bestCount = 1;
        var start = 0;
        // Blocks are cut greedily into chunks of up to four within one section, not scanned with a
        // sliding window. Example: sections 0,0,0,0,0,1,1 give chunks B1–B4, B5 and B6–B7, so
        // B1–B4 is chosen.
        while (start < blocks.Count)
        {
            var end = start;
            while (end + 1 < blocks.Count && end - start < 3 &&
                   blocks[end + 1].Section == blocks[start].Section)
            {
                end++;
            }

            // A strict comparison keeps the earliest chunk on a tie. With only single-block chunks
            // the span is B1–B1.
            if (end - start + 1 > bestCount)
            {
                bestFrom = start;
                bestCount = end - start + 1;
            }

            start = end + 1;
        }

        return (blocks[bestFrom].Id, blocks[bestFrom + bestCount - 1].Id);
    }

    private static string ExampleTask(IReadOnlyList<EnrichedBlock> exampleBlocks)
    {
        var projectTime = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in exampleBlocks)
        foreach (var group in block.Groups)
        {
            if (!string.IsNullOrEmpty(group.Category) &&
                !string.Equals(group.Category, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                var timeSeconds = group.Items.Sum(i => i.DurationSeconds) + (group.MoreItemsDurationSeconds ?? 0);
                projectTime[group.Category] = projectTime.GetValueOrDefault(group.Category) + timeSeconds;
            }
        }

        string? dominantCategory = null;
        double maximalTime = 0;
        foreach (var (category, timeSeconds) in projectTime)
        {
            // A strict comparison against a start of 0 means a category with no recorded time is
            // never chosen. On a tie the first category enumerated wins.
            if (timeSeconds > maximalTime)
            {
                maximalTime = timeSeconds;
                dominantCategory = category;
            }
        }

        return dominantCategory ?? "Support";
    }

    /// <summary>
    /// Renders the system and user parts of the template from the variables.
    /// </summary>
    internal static (string SystemPrompt, string UserPrompt) Render(AiTagPromptVariables variables)
    {
        var (systemTemplate, userTemplate) = SplitTemplate(Template.Value);
        return (AiTagPromptTemplate.Render(systemTemplate, variables.Flags, variables.Values),
            AiTagPromptTemplate.Render(userTemplate, variables.Flags, variables.Values));
    }

    internal static (string System, string User) SplitTemplate(string template)
    {
        // The marker needs a newline before "#user", so a "#user" on the very first line does not
        // split. Zero or several markers throw.
        var parts = template.Replace("\r\n", "\n").Split(UserPartMarker, StringSplitOptions.None);
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("Prompt template: expected exactly one #user line.");
        }

        return (parts[0], parts[1]);
    }

    /// <summary>
    /// The loaded template text.
    /// </summary>
    internal static string TemplateText => Template.Value;
}
