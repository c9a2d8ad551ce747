/*
 * Turns tag activities into the create, update and delete changes that place them in a tag
 * timeline's change log. The constructor loads the timeline's groups, group lists, activities and
 * next ids from its index. Each Add then meets the new activity with the activities it overlaps.
 * It records the changes and keeps the in-memory state current, so later Adds see the activities
 * earlier ones made. Changes gives the recorded changes in order, with each group and group list
 * before the activity that refers to it.
 */
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using static Oblatix.CyveTor.Shared.Timelines.ChangeLogs.ChangeLogEntityTypes;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Works out the changes that put tag activities into a tag timeline (GroupList schema): groups for new tags, group
/// lists for new combinations, and the activities, meeting the activities already there as the tag mode says.
/// </summary>
public class TagActivityChangeBuilder
{
    private readonly List<Change> _changes = [];
    /// <summary>
    /// Tag names to group ids, ignoring case, so "Work" and "work" share a group; where the index
    /// holds both spellings, the first one read keeps the id.
    /// </summary>
    private readonly Dictionary<string, int> _groupIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group lists keyed by their group ids joined by commas in tag order, such as "3,7"; order
    /// matters, so tags [A, B] and [B, A] give different lists.
    /// </summary>
    private readonly Dictionary<string, int> _groupListIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Activities as they stand after the changes so far, including those this builder created, so
    /// a later Add overlaps them too.
    /// </summary>
    private readonly Dictionary<int, TagActivity> _activities = [];
    /// <summary>
    /// Ids for the next created group, group list and activity, taken from the index and raised by
    /// one per creation.
    /// </summary>
    private int _nextGroupId;
    private int _nextGroupListId;
    private int _nextActivityId;

    public TagActivityChangeBuilder(ChangeLogIndex index)
    {
        foreach (var (id, values) in index.GetEntities(Group))
        {
            if (values[NameField] is string name)
            {
                _groupIds.TryAdd(name, id);
            }
        }

        foreach (var (id, values) in index.GetEntities(GroupList))
        {
            _groupListIds.TryAdd(string.Join(",", ChangeLogIndexActivities.ToIntArray(values[GroupIdsField])), id);
        }

        foreach (var activity in index.GetActivities())
        {
            _activities[activity.ActivityId] = TagActivity.Create(activity);
        }

        _nextGroupId = index.GetNextEntityId(Group);
        _nextGroupListId = index.GetNextEntityId(GroupList);
        _nextActivityId = index.GetNextEntityId(Activity);
    }

    public Change[] Changes => _changes.ToArray();

    public void Add(TagActivity activity, TagMode tagMode)
    {
        // Intervals overlap when each starts before the other ends, so activities that only touch
        // (one ending at 10:00, the next starting at 10:00) do not overlap.
        var overlapping = _activities.Where(a => a.Value.Interval.Start < activity.Interval.End && a.Value.Interval.End > activity.Interval.Start)
            .OrderBy(a => a.Value.Interval.Start).ToArray();
        // Both leaves the existing activities untouched and adds the new one beside them.
        if (tagMode == TagMode.Both || overlapping.Length == 0)
        {
            Create(activity);
            return;
        }

        // Only MergeTags uses this: the parts of the new interval no existing activity covers,
        // which still get the new tags alone.
        var uncovered = new List<ActivityTimeInterval> { activity.Interval };
        foreach (var (id, existing) in overlapping)
        {
            var overlapStart = Max(existing.Interval.Start, activity.Interval.Start);
            var overlapEnd = Min(existing.Interval.End, activity.Interval.End);
            // Overwrite and MergeTags both cut the overlap out of the existing activity first.
            // Example: existing 9:00–12:00 A, new 10:00–11:00 B; the existing becomes 9:00–10:00 A
            // plus 11:00–12:00 A. Overwrite then adds 10:00–11:00 B; MergeTags adds 10:00–11:00 A,
            // B and, with nothing left uncovered, nothing more.
            Remove(id, existing, overlapStart, overlapEnd);
            if (tagMode == TagMode.MergeTags)
            {
                // Existing tags come first, then new ones not already there ignoring case; notes
                // are joined by line breaks, dropping empty and repeated ones, and no notes at all
                // give null.
                var tags = existing.Tags.Concat(activity.Tags).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var notes = string.Join(Environment.NewLine, new[] { existing.Notes, activity.Notes }.Where(n => !string.IsNullOrEmpty(n)).Distinct());
                // The merged part stays confirmed if the existing activity was; only over a draft
                // does it take the new activity's status.
                Create(new TagActivity(new ActivityTimeInterval(overlapStart, overlapEnd), tags, notes.Length == 0 ? null : notes)
                    with { Status = existing.Status == TagActivityStatus.Draft ? activity.Status : existing.Status });
                uncovered = uncovered.SelectMany(u => Cut(u, overlapStart, overlapEnd)).ToList();
            }
        }

        // Overwrite creates the whole new interval once, after every overlap is cut out; MergeTags
        // creates only the uncovered parts.
        foreach (var part in tagMode == TagMode.MergeTags ? uncovered : [activity.Interval])
        {
            Create(activity with { Interval = part });
        }
    }

    /// <summary>
    /// Deletes the activity when nothing is left outside start..end. Otherwise it updates it to the
    /// first remaining part, the one before the cut or else the one after. A part after the cut,
    /// where both remain, becomes a new activity with the same tags, notes and status.
    /// </summary>
    private void Remove(int id, TagActivity existing, DateTime start, DateTime end)
    {
        var remaining = Cut(existing.Interval, start, end).ToArray();
        if (remaining.Length == 0)
        {
            _activities.Remove(id);
            _changes.Add(new Change(Activity, id, ChangeType.Delete, null));
            return;
        }

        _activities[id] = existing with { Interval = remaining[0] };
        _changes.Add(new Change(Activity, id, ChangeType.Update, EntityValues.CreateNonNullValues(remaining[0].CreateFieldValue())));
        foreach (var part in remaining.Skip(1))
        {
            Create(existing with { Interval = part });
        }
    }

    /// <summary>
    /// An activity without tags is skipped with no change recorded; otherwise each tag gets a
    /// group, the tag order gets a group list, and the activity points at that list.
    /// </summary>
    private void Create(TagActivity activity)
    {
        if (activity.Tags.Length == 0)
        {
            return;
        }

        var groupIds = activity.Tags.Select(GetOrCreateGroupId).ToArray();
        var key = string.Join(",", groupIds);
        if (!_groupListIds.TryGetValue(key, out var groupListId))
        {
            groupListId = _nextGroupListId++;
            _groupListIds[key] = groupListId;
            _changes.Add(new Change(GroupList, groupListId, ChangeType.Create,
                EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>(GroupIdsField, groupIds))));
        }

        var activityId = _nextActivityId++;
        _activities[activityId] = activity;
        // Status is stored as the name Draft for a draft and as null for a confirmed activity.
        _changes.Add(new Change(Activity, activityId, ChangeType.Create, EntityValues.CreateNonNullValues(activity.Interval.CreateFieldValue(),
            new KeyValuePair<string, object?>(GroupListIdField, groupListId), new KeyValuePair<string, object?>(NotesField, activity.Notes),
            new KeyValuePair<string, object?>(StatusField, activity.Status == TagActivityStatus.Draft ? nameof(TagActivityStatus.Draft) : null))));
    }

    /// <summary>
    /// Throws InvalidTagNameException for a tag TagCombination refuses; a new group keeps the
    /// spelling it was first seen with.
    /// </summary>
    private int GetOrCreateGroupId(string tag)
    {
        TagCombination.AssertValidTag(tag);
        if (!_groupIds.TryGetValue(tag, out var groupId))
        {
            groupId = _nextGroupId++;
            _groupIds[tag] = groupId;
            _changes.Add(new Change(Group, groupId, ChangeType.Create, EntityValues.CreateNonNullValues(new KeyValuePair<string, object?>(NameField, tag))));
        }

        return groupId;
    }

    /// <summary>
    /// Gives the parts of the interval before start and after end, dropping any part
    /// CreateValidOrNull returns null for. Example: 9:00–12:00 cut by 10:00–11:00 gives 9:00–10:00
    /// and 11:00–12:00.
    /// </summary>
    private static IEnumerable<ActivityTimeInterval> Cut(ActivityTimeInterval interval, DateTime start, DateTime end) =>
        new[] { ActivityTimeInterval.CreateValidOrNull(interval.Start, Min(interval.End, start)), ActivityTimeInterval.CreateValidOrNull(Max(interval.Start, end), interval.End) }
            .OfType<ActivityTimeInterval>();

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
