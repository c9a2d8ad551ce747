/*
 * Edits tag names in a user's tag timeline. Each rename validates its input, then, under the
 * timeline's update lock, reads the change log's real-time index, builds changes from it and adds
 * them as the current user's edit. When the target entity is missing, nothing is written. A
 * separate method works out which users a request may touch.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using static Oblatix.CyveTor.Shared.Timelines.ChangeLogs.ChangeLogEntityTypes;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// Renames tags and tag combinations in users' tag timelines, for the tag editor: a tag (group) gets a new name, a
/// combination (group list) gets the tags of the new name, groups being created for tags the timeline does not have.
/// </summary>
public class TagEditorService(
    ITimelineService timelineService,
    ITagTimelineReader tagTimelineReader,
    IRealTimeChangeLogIndexProvider indexProvider,
    TimelineLockService timelineLockService,
    ServerTagEditingUserHelper tagEditingUserHelper,
    TeamDatabase teamDatabase,
    IUserAccessor userAccessor)
{
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The users whose tags to edit: the team's members the current user may edit tags of, or else the user (null:
    /// the current user) where allowed.
    /// </summary>
    public async Task<int[]> GetUserIdsForTagEditingAsync(int? userId, int? teamId, CancellationToken cancellationToken)
    {
        // Without a team, the helper picks the single user and decides whether access is allowed.
        if (teamId is not { } id)
        {
            return [(await tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken).ConfigureAwait(false)).UserId];
        }

        var team = await teamDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
        // The current user is always editable, in addition to the users the helper returns.
        var editable = (await tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.UserId)
            .Append(userAccessor.User.UserId).ToHashSet();
        // A missing team yields an empty array. Only members without an environment id count, and
        // each user appears once.
        return (team?.Members ?? []).Where(m => m.EnvironmentId == null && editable.Contains(m.UserId)).Select(m => m.UserId).Distinct().ToArray();
    }

    public Task RenameTag(int groupId, string newName, int userId, CancellationToken cancellationToken)
    {
        // Surrounding whitespace is dropped before validation, so " Dev " is stored as "Dev".
        var name = newName.Trim();
        TagCombination.AssertValidTag(name);
        // A group id missing from the index gives no change, so renaming an absent tag does
        // nothing.
        return UpdateTagTimelineAsync(userId, index => index.Get(Group, groupId) == null
            ? []
            : [new Change(Group, groupId, ChangeType.Update, EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>(NameField, name)))],
            cancellationToken);
    }

    public Task RenameTagCombination(int groupListId, string newName, int userId, CancellationToken cancellationToken)
    {
        // A name that splits into no tags is rejected, and every tag is validated before any lock
        // is taken.
        var tags = TagCombination.Split(newName);
        if (tags.Length == 0)
        {
            throw new InvalidTagNameException($"Invalid tag combination '{newName}'.");
        }

        Array.ForEach(tags, TagCombination.AssertValidTag);
        return UpdateTagTimelineAsync(userId, index =>
        {
            if (index.Get(GroupList, groupListId) == null)
            {
                return [];
            }

            var changes = new List<Change>();
            // Names map case-insensitively to the lowest group id carrying them, and groups
            // without a string name are ignored. For example, with tags [Dev, Meeting], groups 3
            // "dev" and 7 "Dev", and next id 12: Dev maps to 3, Meeting is created as 12, and the
            // list gets [3, 12].
            var groupIds = index.GetEntities(Group).Where(g => g.Values[NameField] is string).GroupBy(g => (string)g.Values[NameField]!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(e => e.EntityId), StringComparer.OrdinalIgnoreCase);
            var nextGroupId = index.GetNextEntityId(Group);
            // The filter is evaluated lazily during the loop. A tag repeated in another case, such
            // as "New" then "new", sees the entry added for its first form, so only one group is
            // created.
            foreach (var tag in tags.Where(t => !groupIds.ContainsKey(t)))
            {
                groupIds[tag] = nextGroupId;
                changes.Add(new Change(Group, nextGroupId++, ChangeType.Create, EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>(NameField, tag))));
            }

            changes.Add(new Change(GroupList, groupListId, ChangeType.Update,
                EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>(GroupIdsField, tags.Select(t => groupIds[t]).ToArray()))));
            return changes.ToArray();
        }, cancellationToken);
    }

    private async Task UpdateTagTimelineAsync(int userId, Func<ChangeLogIndex, Change[]> createChanges, CancellationToken cancellationToken)
    {
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.Modify, cancellationToken).ConfigureAwait(false);
        // No tag timeline, or one without a public change log, means there is nothing to edit.
        if (tagTimeline?.PublicChangeLog == null)
        {
            return;
        }

        // The timeline is read again under the lock and the index is built from it, so the ids
        // chosen in createChanges match the change log the changes are added to.
        using var timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(tagTimeline.TimelineKey, LockTimeout, cancellationToken).ConfigureAwait(false);
        var changes = createChanges(await indexProvider.GetIndexAsync(timelineLock.Timeline, cancellationToken).ConfigureAwait(false));
        if (changes.Length > 0)
        {
            await timelineService.AddChangesAsync(timelineLock.Timeline, changes, CreatedByStamp.FormatForEdit(userAccessor, timelineLock.Timeline), null, false,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
