using System.Collections;
using System.Globalization;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Reads the activities of a change log index, with their tags.
/// </summary>
public static class ChangeLogIndexActivities
{
    /// <summary>
    /// The activities that overlap <paramref name="from"/>..<paramref name="to"/> (null: unbounded), by start time.
    /// </summary>
    public static TimelineActivity[] GetActivities(this ChangeLogIndex index, DateTime? from = null, DateTime? to = null) =>
        index.GetEntities(ChangeLogEntityTypes.Activity)
            .Select(e => (e.EntityId, e.Values, Interval: ActivityTimeInterval.Parse(e.Values[ActivityTimeInterval.FieldName])))
            .Where(e => e.Interval != null && (from == null || e.Interval.End > from) && (to == null || e.Interval.Start < to))
            .Select(e =>
            {
                var groupId = ToInt(e.Values[ChangeLogEntityTypes.GroupIdField]);
                var groupListId = ToInt(e.Values[ChangeLogEntityTypes.GroupListIdField]);
                return new TimelineActivity(e.EntityId, e.Interval!, index.GetTags(groupId, groupListId),
                    e.Values[ChangeLogEntityTypes.NotesField] as string, e.Values[ChangeLogEntityTypes.IsActiveField] as bool?,
                    e.Values[ChangeLogEntityTypes.NameField] as string, groupId, groupListId,
                    e.Values[ChangeLogEntityTypes.StatusField] as string);
            })
            .OrderBy(a => a.Interval.Start)
            .ToArray();

    /// <summary>
    /// The group names of the group list, or the name of the group, in their order.
    /// </summary>
    public static string[] GetTags(this ChangeLogIndex index, int? groupId, int? groupListId)
    {
        var groupIds = groupListId is { } listId
            ? ToIntArray(index.Get(ChangeLogEntityTypes.GroupList, listId)?[ChangeLogEntityTypes.GroupIdsField])
            : groupId is { } id ? [id] : [];
        return groupIds.Select(id => index.Get(ChangeLogEntityTypes.Group, id)?[ChangeLogEntityTypes.NameField] as string).OfType<string>().ToArray();
    }

    public static int? ToInt(object? value) =>
        value is null or string { Length: 0 } ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);

    public static int[] ToIntArray(object? value) =>
        value is IEnumerable values and not string ? values.Cast<object?>().Select(ToInt).OfType<int>().ToArray() : [];
}
