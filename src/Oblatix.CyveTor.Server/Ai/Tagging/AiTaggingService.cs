/*
 * Runs AI tagging for one user's day and manages the resulting drafts on the user's tag timeline.
 * RunAsync builds the prompt data, asks the model where needed with an optional second pass, adds
 * continuations, removes overlaps, and clips the suggestions to the day and to allowed tags. Then,
 * under the timeline lock, it deletes the day's old drafts and adds the new tags in the gaps left
 * by non-draft activities, as Draft or Confirmed according to the review setting. The confirm and
 * reject paths select drafts by day, by id or all at once, and they confirm by clearing the status
 * field or reject by deleting; every path reports its outcome to AiTagRunLogger.
 */
using System.Diagnostics;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Server.Ai.Tagging.Prompt;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// AI tagging of a user's day and its drafts. A run asks the model for tags of the day's untagged blocks (a second
/// call questions the doubtful answers and the blocks left out), replaces the day's previous drafts and saves the
/// tags where no confirmed tag lies: as drafts (tag activities with the status "Draft") where the review setting is
/// on, else as confirmed tags. Confirming a draft clears its status, where the allowed tags permit its tag;
/// rejecting deletes it. Each outcome goes to the run log.
/// </summary>
public class AiTaggingService(
    AiTagPromptBuilder promptBuilder,
    AiTagResponseParser responseParser,
    AiChatClientFactory chatClientFactory,
    AiUsageRecorder usageRecorder,
    AiTagRunLogger runLogger,
    ITagTimelineReader tagTimelineReader,
    ITagTimelineWriter tagTimelineWriter,
    IApprovedTagsContainerReader approvedTagsContainerReader,
    TimelineLockService timelineLockService,
    IRealTimeChangeLogIndexProvider indexProvider,
    ITimelineService timelineService,
    IUserDatabase userDatabase,
    IUserAccessor userAccessor,
    GlobalAppSettings globalAppSettings,
    ILogger<AiTaggingService> logger)
{
    /// <summary>
    /// Confidence value, compared ignoring case, that flags a first-pass answer for the second
    /// call.
    /// </summary>
    private const string LowConfidence = "low";
    /// <summary>
    /// Longest wait for the timeline lock, used both by the run and by the draft updates.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    public async Task<AiTaggingResult> RunAsync(int userId, DateOnly date, CancellationToken cancellationToken)
    {
        // The run log may be null. In that case nothing is ended in it, and exceptions pass
        // through without being recorded there.
        var runLog = runLogger.Start(userId, date);
        try
        {
            var result = await RunCoreAsync(userId, date, runLog, cancellationToken).ConfigureAwait(false);
            if (runLog != null)
            {
                await runLogger.EndAsync(runLog, null, false).ConfigureAwait(false);
            }

            return result;
        }
        catch (Exception e) when (runLog != null)
        {
            // The log records the exception and whether cancellation was requested, and then the
            // exception is rethrown unchanged.
            await runLogger.EndAsync(runLog, e, cancellationToken.IsCancellationRequested).ConfigureAwait(false);
            throw;
        }
    }

    public Task<AiTagDraftsResult> ConfirmDraftsAsync(int userId, DateOnly date, CancellationToken cancellationToken)
    {
        // Day bounds come from the global settings snapshot, and a draft belongs to the day by its
        // local start only (see IsWithin).
        var (start, end) = AiTagPromptHelper.DayBounds(date, globalAppSettings.GetSnapshot());
        return UpdateDraftsAsync(userId, a => IsWithin(a, start, end), true, AiTagOutcomeOrigin.ConfirmedAll, null, cancellationToken);
    }

    /// <summary>
    /// Selecting by id still affects drafts only: ids of non-draft activities, or drafts whose tags
    /// are not allowed, are left as they are.
    /// </summary>
    public Task<AiTagDraftsResult> ConfirmDraftsAsync(int userId, int[] activityIds, AiTagOutcomeOrigin origin, CancellationToken cancellationToken) =>
        UpdateDraftsAsync(userId, a => activityIds.Contains(a.ActivityId), true, origin, null, cancellationToken);

    public Task<AiTagDraftsResult> RejectDraftsAsync(int userId, DateOnly date, CancellationToken cancellationToken)
    {
        var (start, end) = AiTagPromptHelper.DayBounds(date, globalAppSettings.GetSnapshot());
        return UpdateDraftsAsync(userId, a => IsWithin(a, start, end), false, AiTagOutcomeOrigin.RejectedAll, null, cancellationToken);
    }

    public Task<AiTagDraftsResult> RejectDraftAsync(int userId, int activityId, CancellationToken cancellationToken) =>
        UpdateDraftsAsync(userId, a => a.ActivityId == activityId, false, AiTagOutcomeOrigin.Rejected, null, cancellationToken);

    /// <summary>
    /// Confirms the drafts of every user, for the administrator who turned the review off.
    /// </summary>
    public async Task ConfirmAllDraftsAsync(ServerUser administrator, CancellationToken cancellationToken)
    {
        // Archived users are skipped. Each user gets a separate lock and change set, and an
        // exception for one user stops the loop for the users after it.
        foreach (var user in await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false))
        {
            // For other users the changes are stamped with the administrator; for the
            // administrator, null lets UpdateDraftsAsync fall back to the current user's stamp.
            var result = await UpdateDraftsAsync(user.UserId, _ => true, true, AiTagOutcomeOrigin.ConfirmedByNoReviewSave,
                user.UserId == administrator.UserId ? null : CreatedByStamp.ForUser(administrator), cancellationToken).ConfigureAwait(false);
            if (result.Count > 0)
            {
                logger.LogInformation("[ai-tag] confirmed {Count} draft(s) of user {UserId}", result.Count, user.UserId);
            }
        }
    }

    /// <summary>
    /// The user's drafts by the day they start on, for the days from..to (null: unbounded), by day.
    /// </summary>
    public async Task<AiTagDayDrafts[]> GetDraftsByDayAsync(int userId, DayStartShift dayStartShift, DateOnly? fromDate, DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        // View access is enough here, and a missing timeline or one without a public change log
        // gives an empty array.
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.View, cancellationToken).ConfigureAwait(false);
        if (tagTimeline?.PublicChangeLog == null)
        {
            return [];
        }

        var index = await indexProvider.GetIndexAsync(tagTimeline, cancellationToken).ConfigureAwait(false);
        // Drafts are grouped by the day their start falls on after the day start shift, then
        // filtered to the inclusive from..to range and ordered by day.
        return index.GetActivities()
            .Where(IsDraft)
            .Select(a => ToReportActivity(index, a))
            .GroupBy(a => a.StartTime.AsStartDateOnly(dayStartShift))
            .Where(g => (fromDate == null || g.Key >= fromDate) && (toDate == null || g.Key <= toDate))
            .OrderBy(g => g.Key)
            .Select(g => new AiTagDayDrafts(g.Key, g.ToArray()))
            .ToArray();
    }

    private async Task<AiTaggingResult> RunCoreAsync(int userId, DateOnly date, AiTagRunLog? runLog, CancellationToken cancellationToken)
    {
        // One snapshot serves the chat client, the day bounds and the review setting, so all three
        // come from the same settings read.
        var snapshot = globalAppSettings.GetSnapshot();
        var data = await promptBuilder.BuildAsync(userId, date, cancellationToken).ConfigureAwait(false);
        var suggestions = new List<ParsedSuggestion>();
        // The model is called only where the prompt data asks for it, so continuations alone can
        // still produce tags.
        if (data.NeedsModel)
        {
            using var chatClient = chatClientFactory.CreateChatClient(snapshot);
            runLog?.LogPrompt(data, chatClient);
            suggestions.AddRange(await AskAsync(userId, chatClient, data, runLog, cancellationToken).ConfigureAwait(false));
        }

        // Continuations become unflagged suggestions that carry their tag and notes.
        suggestions.AddRange((data.Continuations ?? []).Select(c =>
            new ParsedSuggestion(c.Interval.Start, c.Interval.End, new AiTagSuggestedTagModel(c.Tag.Tag), c.Tag.Notes, false)));
        // Overlaps are resolved across model answers and continuations together, before clipping.
        var sorted = AiTagResponseParser.RemoveOverlapsAndSort(suggestions);
        runLog?.LogClipped(sorted);

        var (dayStart, dayEnd) = AiTagPromptHelper.DayBounds(date, snapshot);
        // Each suggestion is cut to the day. One that ends up empty, or whose tags include one
        // that is not valid or approved, is dropped. For example, 23:00–01:30 with a day ending at
        // 00:00 becomes 23:00–00:00.
        var clipped = sorted
            .Select(s => s with { Start = s.Start < dayStart ? dayStart : s.Start, End = s.End > dayEnd ? dayEnd : s.End })
            .Where(s => s.End > s.Start && IsAllowed(TagCombination.Split(s.SuggestedTag.TagCombination), data.ApprovedTags))
            .ToArray();

        // With review on, tags are stored as drafts; with review off, they are stored as confirmed
        // tags directly.
        var status = snapshot.GetAiTaggingSettings().Review.Enabled ? TagActivityStatus.Draft : TagActivityStatus.Confirmed;
        var tagTimeline = await tagTimelineWriter.GetOrCreateTagTimelineAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"User {userId} has no tag timeline.");
        ActivityReportActivity[] replaced;
        Timeline updated;
        // Reading the index, computing the changes and adding them all happen under one lock, so
        // the changes are built from the timeline as it is when they are written.
        using (var timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(tagTimeline.TimelineKey, LockTimeout, cancellationToken)
                   .ConfigureAwait(false))
        {
            var index = await indexProvider.GetIndexAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false);
            var activities = index.GetActivities();
            // Only drafts that start within this day are replaced, and drafts of other days stay.
            var oldDrafts = activities.Where(a => IsDraft(a) && IsWithin(a, dayStart, dayEnd)).ToArray();
            // Every non-draft activity, in local time, blocks new tags; the list is not limited to
            // the day, because the gaps are worked out per suggestion.
            var confirmed = activities.Where(a => !IsDraft(a)).Select(a => new Interval(ToLocal(a.Interval.Start), ToLocal(a.Interval.End))).ToArray();
            var builder = new TagActivityChangeBuilder(index);
            foreach (var suggestion in clipped)
            {
                // Only the parts of a suggestion not covered by confirmed activities are added.
                // For example, 09:00–12:00 next to a confirmed 10:00–11:00 yields 09:00–10:00 and
                // 11:00–12:00.
                foreach (var free in CoverageMath.Gaps([new Interval(suggestion.Start, suggestion.End)], confirmed))
                {
                    // A blank note is stored as null.
                    builder.Add(new TagActivity(new ActivityTimeInterval(free.Start, free.End), TagCombination.Split(suggestion.SuggestedTag.TagCombination),
                        string.IsNullOrWhiteSpace(suggestion.Note) ? null : suggestion.Note, status), TagMode.Both);
                }
            }

            // Deletions of the old drafts come before the new activities, and both go in one
            // change set.
            Change[] changes = [.. oldDrafts.Select(a => new Change(ChangeLogEntityTypes.Activity, a.ActivityId, ChangeType.Delete, null)), .. builder.Changes];
            // Without changes nothing is written, and the current timeline supplies the key and
            // last change id.
            updated = changes.Length == 0
                ? timelineLock.Timeline
                : await timelineService.AddChangesAsync(timelineLock.Timeline, changes, CreatedBy(timelineLock.Timeline), null, false, cancellationToken)
                    .ConfigureAwait(false);
            // Replaced drafts are turned into report rows from the index read before the changes.
            replaced = oldDrafts.Select(a => ToReportActivity(index, a)).ToArray();
        }

        runLog?.LogFinal(clipped);
        // Unlike the run log calls, the outcome is always reported, even when no drafts were
        // replaced.
        await runLogger.LogOutcomeAsync(userId, AiTagOutcomeOrigin.ReplacedByRun, replaced).ConfigureAwait(false);
        logger.LogInformation("[ai-tag] user {UserId}, {Date}: {Count} tag(s) saved as {Status}, {Replaced} draft(s) replaced", userId, date,
            clipped.Length, status, replaced.Length);
        // The last change id is formatted, or null where the timeline has none.
        return new AiTaggingResult(updated.TimelineKey, updated.GetLastChangeId()?.Format());
    }

    /// <summary>
    /// Asks the model for the day's tags; a second call questions the low-confidence answers and the blocks left out,
    /// and its answers replace those where it gives any.
    /// </summary>
    private async Task<ParsedSuggestion[]> AskAsync(int userId, IChatClient chatClient, AiTagPromptData data, AiTagRunLog? runLog,
        CancellationToken cancellationToken)
    {
        var text = await CallAsync(userId, chatClient, data.SystemPrompt, data.UserPrompt, cancellationToken).ConfigureAwait(false);
        var parsed = responseParser.Parse(text.Response.Text, data);
        // Each answer with confidence "low" is flagged, and the flags decide which answers the
        // second pass can replace.
        var suggestions = parsed.Suggestions
            .Select(s => s with { Flagged = string.Equals(s.Confidence, LowConfidence, StringComparison.OrdinalIgnoreCase) })
            .ToArray();
        runLog?.LogCall(1, data.SystemPrompt, data.UserPrompt, text.Response, text.Duration, parsed.Error, suggestions);
        // A parse error is only logged, and the suggestions that were parsed are still used.
        if (parsed.Error != null)
        {
            logger.LogWarning("[ai-tag] user {UserId}: {Error}", userId, parsed.Error);
        }

        // Without a second prompt, the first answers stand.
        if (AiTagPass2PromptBuilder.Build(data, suggestions) is not { } pass2)
        {
            return suggestions;
        }

        var text2 = await CallAsync(userId, chatClient, pass2.SystemPrompt, pass2.UserPrompt, cancellationToken).ConfigureAwait(false);
        var parsed2 = responseParser.ParsePass2(text2.Response.Text, pass2);
        runLog?.LogCall(2, pass2.SystemPrompt, pass2.UserPrompt, text2.Response, text2.Duration, parsed2.Error, parsed2.ByIntervalId.Values.ToArray());
        // Where the second pass gives any answer, all flagged first answers are dropped, including
        // those it did not answer, and its answers are added. Where it gives none, the first
        // answers are kept whole.
        return parsed2.ByIntervalId.Count == 0
            ? suggestions
            : suggestions.Where(s => !s.Flagged).Concat(parsed2.ByIntervalId.Values).ToArray();
    }

    private async Task<(AgentResponse Response, TimeSpan Duration)> CallAsync(int userId, IChatClient chatClient, string systemPrompt, string userPrompt,
        CancellationToken cancellationToken)
    {
        // The measured duration covers both the model call and the usage recording.
        var stopwatch = Stopwatch.StartNew();
        var response = await chatClient.GetResponseAsync([new ChatMessage(ChatRole.System, systemPrompt), new ChatMessage(ChatRole.User, userPrompt)],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Usage is recorded per call, so a run with two passes records twice.
        await usageRecorder.RecordAsync(userId, chatClient, response.Usage).ConfigureAwait(false);
        return (new AgentResponse(response), stopwatch.Elapsed);
    }

    private async Task<AiTagDraftsResult> UpdateDraftsAsync(int userId, Func<TimelineActivity, bool> isSelected, bool confirm, AiTagOutcomeOrigin origin,
        CreatedByStamp? createdBy, CancellationToken cancellationToken)
    {
        // Modify access is required. A missing timeline, or one without a public change log, gives
        // a count of 0 with the last change id or an empty string.
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.Modify, cancellationToken).ConfigureAwait(false);
        if (tagTimeline?.PublicChangeLog == null)
        {
            return new AiTagDraftsResult(0, tagTimeline?.GetLastChangeId()?.Format() ?? string.Empty);
        }

        // Allowed tags are loaded only for confirming, since rejecting deletes any selected draft.
        var approvedTags = confirm ? await approvedTagsContainerReader.GetAsync(userId, cancellationToken).ConfigureAwait(false) : null;
        ActivityReportActivity[] done;
        int leftAsDraft;
        Timeline updated;
        using (var timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(tagTimeline.TimelineKey, LockTimeout, cancellationToken)
                   .ConfigureAwait(false))
        {
            var index = await indexProvider.GetIndexAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false);
            var drafts = index.GetActivities().Where(a => IsDraft(a) && isSelected(a)).ToArray();
            // Drafts whose tags are not allowed stay drafts and are counted in leftAsDraft.
            var selected = approvedTags == null ? drafts : drafts.Where(a => IsAllowed(a.Tags, approvedTags)).ToArray();
            // Confirming sets the status field to null, which IsDraft then no longer matches.
            var changes = selected.Select(a => confirm
                    ? new Change(ChangeLogEntityTypes.Activity, a.ActivityId, ChangeType.Update,
                        new EntityValues(new Dictionary<string, object?> { [ChangeLogEntityTypes.StatusField] = null }))
                    : new Change(ChangeLogEntityTypes.Activity, a.ActivityId, ChangeType.Delete, null))
                .ToArray();
            // An explicit stamp, such as the administrator acting for another user, takes
            // precedence over the current user's stamp.
            updated = changes.Length == 0
                ? timelineLock.Timeline
                : await timelineService.AddChangesAsync(timelineLock.Timeline, changes, createdBy ?? CreatedBy(timelineLock.Timeline), null, false,
                    cancellationToken).ConfigureAwait(false);
            done = selected.Select(a => ToReportActivity(index, a)).ToArray();
            leftAsDraft = drafts.Length - selected.Length;
        }

        await runLogger.LogOutcomeAsync(userId, origin, done).ConfigureAwait(false);
        return new AiTagDraftsResult(done.Length, updated.GetLastChangeId()?.Format() ?? string.Empty, leftAsDraft);
    }

    private CreatedByStamp? CreatedBy(Timeline timeline) => userAccessor.HasValue ? CreatedByStamp.FormatForEdit(userAccessor, timeline) : null;

    /// <summary>
    /// Every tag must be a valid tag and the whole combination must be approved; an empty tag list
    /// passes the first check and depends only on IsApproved.
    /// </summary>
    private static bool IsAllowed(IReadOnlyList<string> tags, ApprovedTagsContainer approvedTags) =>
        tags.All(TagCombination.IsValidTag) && approvedTags.IsApproved(tags);

    /// <summary>
    /// A draft is recognized by its status text matching the enum member's name.
    /// </summary>
    private static bool IsDraft(TimelineActivity activity) => activity.Status == nameof(TagActivityStatus.Draft);

    /// <summary>
    /// Start-inclusive and end-exclusive: a draft that starts exactly at the day's end belongs to
    /// the next day.
    /// </summary>
    private static bool IsWithin(TimelineActivity activity, DateTime start, DateTime end) =>
        ToLocal(activity.Interval.Start) is var activityStart && activityStart >= start && activityStart < end;

    private static ActivityReportActivity ToReportActivity(ChangeLogIndex index, TimelineActivity activity) =>
        new(activity.ActivityId, ToLocal(activity.Interval.Start), ToLocal(activity.Interval.End),
            new ActivityReportGroupList(activity.Tags.GetDisplayKey(), activity.Tags), activity.Notes)
        {
            // Creation time is read from the index so that report rows can show when each tag was
            // created.
            CreatedUtcTime = index.GetCreatedUtcTime(ChangeLogEntityTypes.Activity, activity.ActivityId)
        };

    /// <summary>
    /// Local and unspecified times pass through unchanged; only UTC times are converted to the
    /// server's local zone.
    /// </summary>
    private static DateTime ToLocal(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
}
