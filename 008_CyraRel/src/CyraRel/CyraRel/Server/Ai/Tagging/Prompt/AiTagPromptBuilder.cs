/*
 * Turns one user's day into the system and user messages for AI tagging, plus the id maps needed
 * to read the model's answer back. BuildAsync gathers meetings, classifications, the day's blocks
 * and confirmed tags, thirty days of tag profiles, and approved and external-source tags. It
 * builds a Tn vocabulary before walking the blocks, because tagged headings print Tn ids. The walk
 * emits away gaps (Gn), headings, productivity and meeting lines and Bn block lines, and
 * GapResolvedMeetings and MeetingAnchors decide beforehand where each meeting is named. The
 * embedded template is split at its #user marker and rendered, and its user part follows the day
 * listing.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Server.Ai.Tagging.History;
using Oblatix.CyveTor.Server.Data.CssTable;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>
/// Assembles the <see cref="AiTagPromptData"/> for one day: the day's blocks and
/// confirmed tags, the per-tag signal profiles, and the user's approved tags.
/// The prompt text lives in the embedded <c>AiTagSystemPrompt.txt</c> resource, rendered through
/// <see cref="AiTagPromptTemplate"/> with a <see cref="AiTagPromptVariables"/>
/// record – so the static text is never touched by the build logic below.
/// </summary>
public class AiTagPromptBuilder
{
    /// <summary>
    /// The profile reader is given a window that runs from 30 days before dayStart up to dayStart.
    /// </summary>
    private const int HistoryDays = 30;
    /// <summary>
    /// Passed to TagProfileReader.GetAsync as its per-kind signal limit.
    /// </summary>
    private const int MaxProfileSignalsPerKind = 8;
    /// <summary>
    /// Threshold handed to TagProfileNoiseFilter.Fold. Tags folded into its Other group enter the
    /// vocabulary without a profile line.
    /// </summary>
    private static readonly TimeSpan MinProfileDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// When two consecutive blocks are at least this far apart, the walk writes an away line and
    /// starts a new section. GapResolvedMeetings uses the same threshold, so its gap meetings match
    /// the walk's gaps.
    /// </summary>
    private static readonly TimeSpan SectionBreakGap = AiTagPromptHelper.AwayGap;
    // A shorter productivity flip is treated as transient and gets no transition line
    private static readonly TimeSpan MinProductivityFlip = TimeSpan.FromMinutes(1);
    private readonly AiTagDayReader _dayReader;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IApprovedTagsContainerReader _approvedTagsContainerReader;
    private readonly IExternalSourceTagsReader _externalSourceTagsReader;
    private readonly AiTagCalendarReader _calendarReader;
    private readonly TagProfileReader _tagProfileReader;
    /// <summary>
    /// Classifications are loaded once per build and passed to both the day reader and the profile
    /// reader.
    /// </summary>
    private readonly ProductivityCategoryLookup _productivityCategoryLookup;
    private readonly ILogger<AiTagPromptBuilder> _logger;

    public AiTagPromptBuilder(
        AiTagDayReader dayReader,
        GlobalAppSettings globalAppSettings,
        IApprovedTagsContainerReader approvedTagsContainerReader,
        IExternalSourceTagsReader externalSourceTagsReader,
        AiTagCalendarReader calendarReader,
        TagProfileReader tagProfileReader,
        ProductivityCategoryLookup productivityCategoryLookup,
        ILogger<AiTagPromptBuilder> logger)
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
    /// The template is looked up by this exact manifest name.
    /// </summary>
    private const string TemplateResourceName = "Oblatix.CyveTor.Server.Ai.Tagging.Prompt.AiTagSystemPrompt.txt";

    // `\n#user\n` splits the one template file into the system message and the user message.
    private const string UserPartMarker = "\n#user\n";

    /// <summary>
    /// Loaded on first use and then cached. Line endings are normalized to LF so the LF-only
    /// UserPartMarker also matches a template saved with CRLF.
    /// </summary>
    private static readonly Lazy<string> Template = new(() =>
        ResourceHelper.GetStringResourceByFullName(
                TemplateResourceName,
                typeof(AiTagPromptBuilder).Assembly)
            .Replace("\r\n", "\n"));

    /// <summary>The raw prompt-template text (for manual inspection/testing).</summary>
    internal static string TemplateText => Template.Value;

    /// <summary>
    /// The split is redone on every call, but from the cached text. Both halves get the same flags
    /// and values, so any variable can be used in either part.
    /// </summary>
    internal static (string SystemPrompt, string UserPrompt) Render(AiTagPromptVariables variables)
    {
        var (systemTemplate, userTemplate) = SplitTemplate(Template.Value);

        var systemPrompt = AiTagPromptTemplate.Render(systemTemplate, variables.Flags, variables.Values);
        var userPrompt = AiTagPromptTemplate.Render(userTemplate, variables.Flags, variables.Values);

        return (systemPrompt, userPrompt);
    }

    /// <summary>
    /// Splits the template at the single <c>#user</c> marker into the
    /// <c>SystemPrompt</c> and the <c>UserPrompt</c> parts.
    /// </summary>
    internal static (string SystemPrompt, string UserPrompt) SplitTemplate(string template)
    {
        // Normalizing again here keeps the split correct for text passed in directly, not only for
        // the cached template.
        var parts = template.Replace("\r\n", "\n")
            .Split(UserPartMarker, StringSplitOptions.None);

        // No marker yields one part and two markers yield three, and both cases are rejected. The
        // marker only matches when a newline stands on each side of it.
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("Prompt template: expected exactly one #user line.");
        }

        return (parts[0], parts[1]);
    }

    /// <summary>
    /// The steps run in a fixed order. Classifications come before the day and profile reads that
    /// consume them, the vocabulary comes before the block walk, the walk comes before the example
    /// values (which read blockRefs and listedBlocks), and rendering comes before the user prompt
    /// is assembled.
    /// </summary>
    public async Task<AiTagPromptData> BuildAsync(int userId, DateOnly date, CancellationToken cancellationToken)
    {
        var (dayStart, dayEnd) = AiTagPromptHelper.DayBounds(
            date,
            _globalAppSettings.GetSnapshot());

        // Sorting fixes the meeting numbers. Every Mn label on gap lines, meeting lines and in the
        // MEETINGS section is the 1-based position in sortedMeetings.
        var meetings = await _calendarReader.GetMeetingsAsync(userId, dayStart, dayEnd, cancellationToken)
            .ConfigureAwait(false);
        var sortedMeetings = meetings.OrderBy(a => a.StartTime).ToList();

        // Load productivity classifications first so the day's activity feed is already carrying
        // Category/Productivity when the prompt is composed.
        ResolvedClassifications classifications;
        // A classification failure only degrades the prompt to ResolvedClassifications.Empty.
        // Cancellation is excluded from the filter, so it still ends the build.
        try
        {
            classifications = await _productivityCategoryLookup.LoadAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[ai-tag] could not load category/productivity classifications");
            classifications = ResolvedClassifications.Empty;
        }

        var day = await _dayReader.GetDayAsync(dayStart, dayEnd, classifications, userId, true, cancellationToken)
            .ConfigureAwait(false);

        var profiles = await _tagProfileReader.GetAsync(
                dayStart.AddDays(-HistoryDays), dayStart, classifications,
                MaxProfileSignalsPerKind, userId, cancellationToken)
            .ConfigureAwait(false);

        // Only fold.Profiles are projected into profile models. fold.Other supplies bare tag names
        // further down.
        var fold = TagProfileNoiseFilter.Fold(profiles, MinProfileDuration);
        var profileModels = AiTagProfileProjection.Project(fold.Profiles);

        var approvedTags = await _approvedTagsContainerReader.GetAsync(userId, cancellationToken)
            .ConfigureAwait(false);

        RecentTag[] externalSourceTags;
        // This follows the same pattern as the classification load: a failing external source
        // leaves an empty array, and cancellation still propagates.
        try
        {
            externalSourceTags = await _externalSourceTagsReader.GetAsync(userId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[ai-tag] could not read external-source tags");
            externalSourceTags = Array.Empty<RecentTag>();
        }

        // Include external source tags that pass the approved-combination check
        var approvedForPrompt = new List<ApprovedTag>(approvedTags.ApprovedTags);

        // Track imported external source tags by display key
        var approvedKeys = approvedForPrompt.Select(a => TagUtil.GetDisplayKey(a.Tags))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var importedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An external-source tag is used only if its display key passes the approved-combination
        // check. Its key is recorded as imported, and a new entry is appended only when no
        // approved entry has that key yet, compared case-insensitively, so "Acme" and "acme" give
        // one entry.
        foreach (var et in externalSourceTags)
        {
            var tag = TagUtil.GetDisplayKey(et.Tags);
            if (approvedTags.IsApprovedTagCombination(tag))
            {
                importedKeys.Add(tag);
                if (approvedKeys.Add(tag))
                {
                    approvedForPrompt.Add(new ApprovedTag(et.Tags, false));
                }
            }
        }

        // Mark imported approved tags (used for prompt presentation)
        approvedForPrompt = approvedForPrompt
            .Select(a => importedKeys.Contains(TagUtil.GetDisplayKey(a.Tags))
                ? new ApprovedTag(a.Tags, false)
                : a)
            .ToList();

        // Prompt helper for emphasizing fixated tags
        var fixedTags = approvedForPrompt.Where(a => !a.AllowAdditionalTags)
            .Select(a => TagUtil.GetDisplayKey(a.Tags)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Split by importedness
        var allowedAdminTags = approvedForPrompt.Where(a => !importedKeys.Contains(TagUtil.GetDisplayKey(a.Tags))).ToList();
        // These two lists partition approvedForPrompt by key. An approved entry whose key also
        // came from the external source counts as imported, because the remap above rebuilt it
        // with false as its second argument. fixedTags holds the keys of entries whose
        // AllowAdditionalTags is false.
        var importedTags = approvedForPrompt.Where(a => importedKeys.Contains(TagUtil.GetDisplayKey(a.Tags))).ToList();

        // Vocabulary: our scored history first (gets the Tn ids), then the folded "other" tags
        // that lack a profile – an unscored tag is shown as the row's tag alone.
        var vocabulary = new List<(string Id, string Tag, AiTagProfileModel? Profile)>();
        // This map is case-insensitive like the other key sets, so "Acme" and "ACME" share one Tn
        // id.
        var idByTag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // AddTag skips blank tags, tags that already have an id, and tags that fail the
        // approved-combination check. Example: profiles A and B, Other tag C and confirmed tag a
        // give T1 A, T2 B, T3 C, and a is skipped as a duplicate of A.
        void AddTag(string tag, AiTagProfileModel? profile)
        {
            if (string.IsNullOrWhiteSpace(tag) || idByTag.ContainsKey(tag)
                || !approvedTags.IsApprovedTagCombination(tag))
            {
                return;
            }

            // The id comes from vocabulary.Count, so clearing the vocabulary for a cold start
            // restarts numbering at T1.
            var id = $"T{vocabulary.Count + 1}";
            vocabulary.Add((id, tag, profile));
            idByTag[tag] = id;
        }

        // Profiled tags go first and take the lowest ids, followed by Other tags and then the
        // day's confirmed tags.
        foreach (var profile in profileModels)
        {
            AddTag(profile.Tag, profile);
        }

        // When Other is null, no unscored tags are added.
        foreach (var otherTag in fold.Other?.Tags ?? Array.Empty<string>())
        {
            AddTag(otherTag, null);
        }

        // The day's confirmed tags get Tn ids too.
        var existingVocabularyCount = vocabulary.Count;
        // existingVocabularyCount was captured before this loop and covers profile and Other tags
        // only. This lets the cold-start check tell history tags from tags confirmed today.
        foreach (var tagged in day.Confirmed)
        {
            AddTag(tagged.Tag, null);
        }

        // Each block is enriched with the day's windows. From here on, enrichedBlocks,
        // sectionsToDisplay and the walk's index i stay aligned.
        var enrichedBlocks = day.Blocks.Select(a => AiTagPromptHelper.EnrichBlock(a, day.Windows)).ToList();

        // This count includes today's confirmed tags but not tags added later by
        // BuildApprovedVocabulary. It drives the cold-start flag, the tags header and the choice
        // of example.
        var vocabularyCountAfterHistory = vocabulary.Count;

        // The clear needs three things at once: no history tags, an empty approved list, and at
        // most two entries from confirmed tags. Example: empty history, nothing approved and one
        // confirmed tag T1 empty the vocabulary, so that tag's heading later shows its raw name.
        if (existingVocabularyCount == 0 && approvedTags.ApprovedTags.Count == 0
            && vocabularyCountAfterHistory <= 2)
        {
            // Cold start: drop the few tags seen so far
            vocabulary.Clear();
            idByTag.Clear();

            vocabularyCountAfterHistory = 0;
        }

        // AddTag is handed over so tags in the approved block can receive Tn ids after the history
        // entries. This runs after the cold-start clear, so those ids survive.
        var approvedTagBlock = AiTagPromptHelper.BuildApprovedVocabulary(allowedAdminTags, importedTags,
            enrichedBlocks,
            AddTag);

        // True only when neither history nor the approved list supplied a tag. It serves both as a
        // template flag and as part of the returned data.
        var coldStartTagsEmpty = vocabularyCountAfterHistory == 0 &&
                                 approvedTags.ApprovedTags.Count == 0;

        // There is one interval per enriched block at the same index, so the meeting helpers see
        // exactly the section boundaries the walk uses.
        var sectionsToDisplay = new List<Interval>(enrichedBlocks.Select(a => new Interval(a.Start, a.End)));

        // Meetings that explain an away gap are named on the gap line
        var meetingAnchors = GapResolvedMeetings(sectionsToDisplay, sortedMeetings);

        // MeetingAnchors maps a section index to the meetings anchored in that section.
        var meetingAnchorsByBlockIndex = MeetingAnchors(sectionsToDisplay, sortedMeetings, meetingAnchors);

        var blockRefs = new List<AiTagBlockRef>();
        var listedBlocks = new List<EnrichedBlock>(); // parallel to blockRefs: each taggable block's enriched data
        var gapRefs = new List<AiTagBlockRef>();
        var contextLines = new List<string>();
        var meetingLineAdded = false;
        var gaps = 0;
        // sectionId increments on every away gap and every heading. Blocks that share a value
        // therefore sit under one heading with no gap between them, which is what ExampleSpan
        // groups by.
        var sectionId = 0;
        Interval? previousSection = null;
        // This holds the last productivity value accepted as a run, not the previous block's
        // value. productivityLineAdded records whether that run's line has been written.
        string? previousProductivity = null;
        var productivityLineAdded = false;
        // Compared by reference, so a heading is written whenever the block's confirmed interval
        // object changes.
        TagInterval? previousTag = null;
        // Lets the opening block print an untagged heading when the day has confirmed tags.
        // Otherwise a null previousTag would equal a null tagged and no heading would appear.
        var first = true;
        var taggedHeadingAdded = false;

        for (var i = 0; i < enrichedBlocks.Count; i++)
        {
            var block = enrichedBlocks[i];
            var section = sectionsToDisplay[i];

            // This test must stay identical to the one in GapResolvedMeetings, so that a meeting
            // named on a gap line is exactly one kept out of the anchors.
            if (previousSection is { } previous && section.Start - previous.End >= SectionBreakGap)
            {
                gaps++;
                var gap = new Interval(previous.End, section.Start);
                var gapDuration = AiTagPromptHelper.FormatDuration(gap.End - gap.Start);

                // If the absence is attributable to a known meeting, name it as a calendar anchor.
                var meetingCover = CoveringMeeting(gap, sortedMeetings);
                // A gap covered by a meeting gets a Gn id and a ref carrying the section id from
                // before the increment below. Any other gap gets a plain away line with no id.
                if (meetingCover != null)
                {
                    var gapId = $"G{gapRefs.Count + 1}";
                    var gapRef = new AiTagBlockRef(gapId, gap, sectionId, null);
                    gapRefs.Add(gapRef);
                    var meetingRef = MeetingRef(sortedMeetings, meetingCover);
                    contextLines.Add(
                        $"-- {gapId} {gap.Start:HH\\:mm} {gapDuration} away — {meetingRef} --");
                }
                else
                {
                    contextLines.Add(AiTagPromptHelper.AwayLine(gap));
                }

                sectionId++;
            }

            // Because && binds tighter than ||, a heading appears on an interval change (including
            // tagged to untagged), or on an untagged first block when the day has confirmed tags.
            // Consecutive untagged blocks share one heading.
            var tagged = TagInterval.Assigned(section.Start, section.End, day.Confirmed);
            if (!ReferenceEquals(tagged, previousTag) || first && tagged == null && day.Confirmed.Count > 0)
            {
                // Intentional: if we have tags and block is not part of it, write an untagged notice
                contextLines.Add(tagged != null
                    ? TaggedHeading(tagged, idByTag)
                    : $"--- {section.Start:HH\\:mm} untagged ---");
                sectionId++;

                previousTag = tagged;
                taggedHeadingAdded |= tagged != null;
            }

            // Productivity transition lines for untagged blocks
            var productivity = block.Productivity;
            // A new productivity value is accepted only when FlipRunSeconds at this index reaches
            // MinProductivityFlip. The accepted run's line is written at its first untagged block,
            // so a run that begins under a tagged heading prints at the next untagged block in
            // that run.
            if (productivity != null)
            {
                if (!string.Equals(productivity, previousProductivity, StringComparison.OrdinalIgnoreCase)
                    && AiTagPromptHelper.FlipRunSeconds(enrichedBlocks, i, productivity
                    ) >= MinProductivityFlip.TotalSeconds)
                {
                    previousProductivity = productivity;
                    productivityLineAdded = false;
                }

                if (tagged == null && !productivityLineAdded &&
                    string.Equals(productivity, previousProductivity, StringComparison.OrdinalIgnoreCase))
                {
                    contextLines.Add($"-- {productivity.ToLowerInvariant()} --");
                    productivityLineAdded = true;
                }
            }

            // Meetings anchored to this block
            if (meetingAnchorsByBlockIndex.TryGetValue(i, out var anchoredMeetings))
            {
                foreach (var meeting in anchoredMeetings)
                {
                    contextLines.Add(MeetingLine(sortedMeetings, meeting));
                    meetingLineAdded = true;
                }
            }

            // Tagged blocks are shown without block ID, otherwise produce a block description with explicit ID (Bn)
            if (tagged == null)
            {
                var blockId = $"B{blockRefs.Count + 1}";
                var lineStart = contextLines.Count;
                AiTagPromptHelper.AppendBlockLines(contextLines, blockId, "", block, section);
                blockRefs.Add(new AiTagBlockRef(blockId, section, sectionId, contextLines.Skip(lineStart).ToList()));
                listedBlocks.Add(block);
            }
            else
            {
                // Lines of tagged blocks are indented under their heading and get no entry in
                // blockRefs.
                AiTagPromptHelper.AppendBlockLines(contextLines, null, "  ", block, section);
            }

            previousSection = section;
            first = false;
        }

        // Tag id lines
        var tagLines = ComposeTagLines(vocabulary, fixedTags);

        var promptLanguageName = AiTagPromptHelper.DisplayLanguageName(_globalAppSettings, userId);

        var hasTags = approvedTags.ApprovedTags.Count > 0;
        // With no taggable block, the last-block value falls back to "B1". The example values are
        // completed by WithExample below.
        var variables = new AiTagPromptVariables(
            coldStartTagsEmpty,
            vocabularyCountAfterHistory > 0,
            hasTags,
            approvedTagBlock.AnyExtensible,
            vocabulary.Any(a => fixedTags.Contains(a.Tag)),
            taggedHeadingAdded,
            sortedMeetings.Count > 0,
            meetingLineAdded,
            gapRefs.Count > 0,
            promptLanguageName,
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            blockRefs.Count > 0 ? blockRefs[^1].Id : "B1",
            "",
            "",
            "");
        variables = WithExample(variables, vocabulary, blockRefs, listedBlocks, vocabularyCountAfterHistory,
            approvedTagBlock);

        var (system, user) = Render(variables);

        // The rendered user template is appended after the day's listing.
        user = ComposeUserPrompt(date, tagLines, vocabulary.Count, contextLines, vocabularyCountAfterHistory,
            approvedTagBlock, sortedMeetings, user);

        // Prompt size is logged in whole KB through integer division, so a user message under 1024
        // characters logs 0.
        _logger.LogInformation(
            "[ai-tag] prompt build: {Blocks} taggable blocks, {Gaps} gaps, {Tags} vocabulary tags ({AdminShown} of {AdminTotal} allowed, {ImportedShown} of {ImportedTotal} imported), prompt {Kb} KB",
            blockRefs.Count, gaps, vocabulary.Count, approvedTagBlock.AdminShown, approvedTagBlock.AdminTotal,
            approvedTagBlock.ImportedShown, approvedTagBlock.ImportedTotal, user.Length / 1024);

        // The id map is case-insensitive, so a reply naming t3 resolves like T3. Continuations are
        // computed against every block section, tagged or not.
        return new AiTagPromptData(
            system,
            user,
            blockRefs,
            vocabulary.ToDictionary(
                a => a.Id,
                a => a.Tag, StringComparer.OrdinalIgnoreCase),
            blockRefs.Select(a => a.Interval).ToArray(),
            approvedTags,
            gapRefs,
            Continuations(day.Windows, sectionsToDisplay, day.Confirmed),
            tagLines,
            promptLanguageName,
            approvedForPrompt,
            fixedTags,
            coldStartTagsEmpty);
    }

    /// <summary>The meeting (first in time, on ties) that overlaps the given interval
    /// by at least half its length — the test for a gap being a known meeting.</summary>
    private static AiTagMeeting? CoveringMeeting(Interval interval, List<AiTagMeeting> sortedMeetings)
    {
        // Meetings are tested in start order, and the first that qualifies wins even when a later
        // one overlaps more. A meeting with no overlap gives a negative length and fails. Example:
        // gap 10:00-11:00 and meeting 10:20-11:30 share 40 min, which is at least the 30 min
        // needed.
        foreach (var meeting in sortedMeetings)
        {
            var start = interval.Start > meeting.StartTime ? interval.Start : meeting.StartTime;
            var end = interval.End < meeting.EndTime ? interval.End : meeting.EndTime;

            if ((end - start).TotalSeconds >= (interval.End - interval.Start).TotalSeconds / 2d)
            {
                return meeting;
            }
        }

        return null;
    }

    /// <summary>
    /// Meetings that cover a gap between two sections of at least <see cref="SectionBreakGap"/>.
    /// They are named on the gap's away line and are not listed in the anchors.
    /// </summary>
    internal static HashSet<AiTagMeeting> GapResolvedMeetings(
        IReadOnlyList<Interval> sections,
        List<AiTagMeeting> meetingsStartedThisDay)
    {
        // Only meetings found here are excluded from the anchors. The scan repeats the walk's gap
        // test on the same sections, so each one found is named on some gap line.
        var resolved = new HashSet<AiTagMeeting>();
        Interval? previous = null;
        foreach (var section in sections)
        {
            if (previous is { } previousSection
                && section.Start - previousSection.End >= SectionBreakGap
                && CoveringMeeting(
                    new Interval(previousSection.End, section.Start),
                    meetingsStartedThisDay) is { } gapMeeting)
            {
                resolved.Add(gapMeeting);
            }

            previous = section;
        }

        return resolved;
    }

    /// <summary>Maps each listed meeting to the first section it is anchored to.</summary>
    internal static Dictionary<int, List<AiTagMeeting>> MeetingAnchors(
        IReadOnlyList<Interval> sections,
        List<AiTagMeeting> meetingsStartedThisDay,
        HashSet<AiTagMeeting> resolved)
    {
        var anchors = new Dictionary<int, List<AiTagMeeting>>();

        foreach (var meeting in meetingsStartedThisDay)
        {
            if (resolved.Contains(meeting))
            {
                continue;
            }

            // The first qualifying section wins, and break ends the search. A meeting that starts
            // after every section start and overlaps none by half is anchored nowhere, so it
            // appears only in the MEETINGS list.
            for (var i = 0; i < sections.Count; i++)
            {
                var section = sections[i];
                var start = section.Start > meeting.StartTime ? section.Start : meeting.StartTime;
                var end = section.End < meeting.EndTime ? section.End : meeting.EndTime;
                // Doubling the overlap avoids dividing the meeting length by two. Example: meeting
                // 10:00-11:00 and section 09:00-10:40 share 40 min, and 80 ≥ 60, so the meeting
                // anchors to that earlier-starting section.
                var majority = (end - start).Ticks * 2 >= (meeting.EndTime - meeting.StartTime).Ticks;

                // A meeting is anchored to the first section that starts at or after it,
                // or that holds at least half of it
                if (section.Start >= meeting.StartTime || majority)
                {
                    if (!anchors.TryGetValue(i, out var list))
                    {
                        anchors[i] = list = new List<AiTagMeeting>();
                    }

                    list.Add(meeting);

                    break;
                }
            }
        }

        return anchors;
    }

    /// <summary>A meeting cited inline by its number and title.</summary>
    private static string MeetingRef(List<AiTagMeeting> meetingsStartedThisDay, AiTagMeeting meeting) =>
        $"M{meetingsStartedThisDay.IndexOf(meeting) + 1} \"{meeting.Title}\"";

    /// <summary>
    /// Uses the same M number as MeetingRef and the MEETINGS section, adding the time range and
    /// wrapping the line in parentheses.
    /// </summary>
    private static string MeetingLine(List<AiTagMeeting> meetingsStartedThisDay, AiTagMeeting meeting) =>
        $"( M{meetingsStartedThisDay.IndexOf(meeting) + 1} {meeting.StartTime:HH\\:mm}-{meeting.EndTime:HH\\:mm} " +
        $"\"{meeting.Title}\" )";

    /// <summary>Short gaps (under a minute) left in the window coverage by the blocks and
    /// confirmed tags, each with the confirmed tag that borders it.</summary>
    internal static IReadOnlyList<AiTagContinuation> Continuations(
        IReadOnlyList<AiTagWindow> windows,
        IReadOnlyList<Interval> blocks,
        IReadOnlyList<TagInterval> confirmed)
    {
        // Windows are merged into continuous coverage, and the gaps are the stretches of it that
        // neither block sections nor confirmed tag intervals fill.
        var coverage = CoverageMath.Merge(windows.Select(a => new Interval(a.StartTime, a.EndTime)));
        var tagIntervals = blocks.Concat(confirmed.Select(a => new Interval(a.StartTime, a.EndTime)));
        var continuations = new List<AiTagContinuation>();
        foreach (var gap in CoverageMath.Gaps(coverage, tagIntervals))
        {
            if ((gap.End - gap.Start).TotalSeconds >= 60)
            {
                continue; // only gaps under a minute continue a bordering tag
            }

            // The bordering tag must end exactly where the gap starts; failing that, it must start
            // exactly where the gap ends. A gap touching no confirmed tag is dropped. Example: a
            // tag ending 10:15:00 followed by a 20-second gap yields a continuation of that tag.
            var bounding = confirmed.FirstOrDefault(a => a.EndTime == gap.Start)
                            ?? confirmed.FirstOrDefault(a => a.StartTime == gap.End);
            if (bounding != null)
            {
                continuations.Add(new AiTagContinuation(gap, bounding));
            }
        }

        return continuations;
    }

    private static string TaggedHeading(TagInterval interval, Dictionary<string, string> idByTag)
    {
        // A tag without a Tn id, because it was cleared at cold start or never approved, is shown
        // by name. Notes follow a pipe only when not blank.
        var name = idByTag.TryGetValue(interval.Tag, out var id) ? id : interval.Tag;
        var notes = string.IsNullOrWhiteSpace(interval.Notes) ? "" : $" | {interval.Notes}";
        return $"--- {interval.StartTime:HH\\:mm}-{interval.EndTime:HH\\:mm} tagged: {name}{notes} ---";
    }

    private static List<string> ComposeTagLines(List<(string Id, string Tag, AiTagProfileModel? Profile)> vocabulary,
        IReadOnlySet<string> fixedTags)
    {
        var lines = new List<string>();
        // The common tokens are computed once from all vocabulary profiles and passed to every
        // ProfileLine call.
        var commonTokens = AiTagPromptHelper.CommonSignalTokens(
            vocabulary.Select(a => a.Profile));

        foreach (var (id, tag, profile) in vocabulary)
        {
            var line = profile == null
                ? $"{id} {tag}"
                : AiTagPromptHelper.ProfileLine(id, tag, profile, commonTokens);

            // The suffix matches the fixedTags set, which holds tags whose approved entry does not
            // allow additional tags.
            if (fixedTags.Contains(tag))
            {
                line += " | fixed";
            }

            lines.Add(line);
        }

        return lines;
    }

    private static string ComposeUserPrompt(
        DateOnly date,
        List<string> tagLines,
        int vocabularyCount,
        List<string> contextLines,
        int existingCount,
        ApprovedVocabulary approvedVocabularyBlock,
        List<AiTagMeeting> sortedMeetings,
        string exampleAssistantTail)
    {
        var sb = new StringBuilder();
        // The message is built in this order: tags header, tag lines, a blank line, the optional
        // MEETINGS list, the DAY heading with its listing, a blank line, and then the rendered
        // user template.
        sb.Append(AiTagPromptHelper.TagsHeader(existingCount, approvedVocabularyBlock))
            .Append('\n');

        if (vocabularyCount == 0)
        {
            sb.Append("(no tags yet — cold start)").Append('\n');
        }

        foreach (var line in tagLines)
        {
            sb.Append(line).Append('\n');
        }

        sb.Append('\n');

        if (sortedMeetings.Count > 0)
        {
            sb.Append("## MEETINGS (my calendar today)").Append('\n');
            // i + 1 matches the numbers used by MeetingRef and MeetingLine, since all three index
            // the same sorted list.
            for (var i = 0; i < sortedMeetings.Count; i++)
            {
                sb.Append($"M{i + 1} {sortedMeetings[i].StartTime:HH\\:mm}-{sortedMeetings[i].EndTime:HH\\:mm} " +
                          sortedMeetings[i].Title).Append('\n');
            }

            sb.Append('\n');
        }

        // The invariant culture keeps the weekday abbreviation independent of the server's
        // culture.
        sb.Append("## DAY " + date.ToString("yyyy-MM-dd ddd", CultureInfo.InvariantCulture))
            .Append('\n');
        if (contextLines.Count == 0)
        {
            sb.Append("(no activity recorded)").Append('\n');
        }

        foreach (var line in contextLines)
        {
            sb.Append(line).Append('\n');
        }

        sb.Append('\n');
        sb.Append(exampleAssistantTail).Append('\n');

        return sb.ToString();
    }

    /// <summary>Completes the variables with the example values: the example span is the
    /// day's longest single-section run of listed blocks, and the example tag is the
    /// vocabulary entry that best matches it.</summary>
    private static AiTagPromptVariables WithExample(
        AiTagPromptVariables variables,
        List<(string Id, string Tag, AiTagProfileModel? Profile)> vocabulary,
        List<AiTagBlockRef> blockRefs,
        List<EnrichedBlock> blocks,
        int existingCount,
        ApprovedVocabulary approvedVocabularyBlock)
    {
        var (exampleBlockStart, exampleBlockEnd) = ExampleSpan(blockRefs);
        // With no taggable blocks ExampleSpan returns placeholder ids, and there is nothing to
        // slice, so the example block list stays empty.
        var exampleBlocks = blockRefs.Count == 0
            ? new List<EnrichedBlock>()
            : ExampleBlocks(blocks, exampleBlockStart, exampleBlockEnd).ToList();

        // In strict mode the example pins the best-matching row; otherwise it is
        // T{min(7, vocabulary size)}.
        var strictTagPrompt = approvedVocabularyBlock.AdminTotal > 0 && existingCount == 0
                              && approvedVocabularyBlock.AnyExtensible;

        // In strict mode the match is restricted by the approved block's fixed tags. With no
        // example blocks there is nothing to match against.
        var matchedId = exampleBlocks.Count == 0
            ? null
            : AiTagPromptHelper.BestMatchingTagId(vocabulary, exampleBlocks,
                strictTagPrompt ? approvedVocabularyBlock.FixedTags : null);

        // Example: outside strict mode, 3 vocabulary entries give T3 and 12 give T7. An empty
        // vocabulary gives T0 and the tag falls back to "Acme". In strict mode a failed match
        // falls back to T1.
        var exampleId = strictTagPrompt ? matchedId ?? "T1" : $"T{Math.Min(7, vocabulary.Count)}";
        return variables with
        {
            ExampleTagId = exampleId,
            ExampleTag = vocabulary.Count > 0 ? vocabulary.First(a => a.Id == exampleId).Tag : "Acme",
            ExampleTask = ExampleTask(exampleBlocks)
        };
    }

    private static IEnumerable<EnrichedBlock> ExampleBlocks(List<EnrichedBlock> blocks, string start, string end)
    {
        // Bn ids are 1-based positions in listedBlocks, so dropping the "B" and subtracting one
        // gives the index. Example: B2..B4 skips one block and takes three.
        var startIndex = int.Parse(start[1..], CultureInfo.InvariantCulture) - 1;
        var endIndex = int.Parse(end[1..], CultureInfo.InvariantCulture) - 1;
        return blocks.Skip(startIndex).Take(endIndex - startIndex + 1);
    }

    /// <summary>The block range covering the day's longest contiguous same-section run
    /// (max four blocks): first and last ids.</summary>
    internal static (string Start, string End) ExampleSpan(IReadOnlyList<AiTagBlockRef> blocks)
    {
        if (blocks.Count == 0)
        {
            // Placeholder span used when there is no block to cite.
            return ("B1", "B4");
        }

        var bestStart = 0;
        // bestCount starts at 1, so a day with only single-block runs picks the first block. Ties
        // keep the earliest run because the test is strictly greater.
        var bestCount = 1;

        for (var i = 0; i < blocks.Count;)
        {
            var end = i;
            // A run grows while the next block shares the section id, up to four blocks, and any
            // remainder starts a new run. Example: section ids 1,1,1,1,1,2,2 give runs B1-B4, B5
            // and B6-B7, so the span is B1..B4.
            while (end + 1 < blocks.Count && end - i < 3 && blocks[end + 1].Section == blocks[i].Section)
            {
                end++;
            }

            if (end - i + 1 > bestCount)
            {
                bestStart = i;
                bestCount = end - i + 1;
            }

            i = end + 1;
        }

        return (blocks[bestStart].Id, blocks[bestStart + bestCount - 1].Id);
    }

    private static string ExampleTask(IReadOnlyList<EnrichedBlock> blocks)
    {
        // The duration-dominant non-Unknown category of the example blocks. When the
        // depicted span has none, default to "Support" so the example still shows the expected shape.
        var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        foreach (var block in blocks)
        {
            foreach (var group in block.Groups)
            {
                // Blank and "Unknown" categories are skipped, and categories are grouped
                // case-insensitively.
                if (string.IsNullOrEmpty(group.Category) || string.Equals(group.Category, "Unknown",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // MoreItemsDurationSeconds adds the time of items not listed one by one; null adds
                // nothing.
                var seconds = group.Items.Sum(a => a.DurationSeconds)
                              + (group.MoreItemsDurationSeconds ?? 0);
                totals[group.Category] = totals.GetValueOrDefault(group.Category) + seconds;
            }
        }

        string? dominant = null;
        var best = 0d;

        foreach (var (category, seconds) in totals)
        {
            // Only a strictly positive total can win, so when every category sums to zero the
            // "Support" fallback applies.
            if (seconds > best)
            {
                best = seconds;
                dominant = category;
            }
        }

        return dominant ?? "Support";
    }
}
