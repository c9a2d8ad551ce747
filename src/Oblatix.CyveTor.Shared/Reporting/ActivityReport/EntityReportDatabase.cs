using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Finds the group or group list (tag combination) of a timeline, by its publish key, that stands for a common group.
/// </summary>
public class EntityReportDatabase(ITimelineService timelineService, IRealTimeChangeLogIndexProvider indexProvider)
{
    public Task<int?> GetGroupIdAsync(string timelinePublishKey, int commonGroupId, CancellationToken cancellationToken) =>
        GetEntityIdAsync(timelinePublishKey, ChangeLogEntityTypes.Group, commonGroupId, cancellationToken);

    public Task<int?> GetGroupListIdAsync(string timelinePublishKey, int commonGroupId, CancellationToken cancellationToken) =>
        GetEntityIdAsync(timelinePublishKey, ChangeLogEntityTypes.GroupList, commonGroupId, cancellationToken);

    /// <summary>
    /// The report group type of the timeline's groups or group lists; null for the entities of other timeline types.
    /// </summary>
    public static ReportGroupType? GetGroupType(Timeline timeline, string entityTypeName) => (timeline.Schema.Type.Name, entityTypeName) switch
    {
        (_, ChangeLogEntityTypes.GroupList) when timeline.Schema.BaseType?.Name == ChangeLogSchemas.GroupList.Type.Name => ReportGroupType.TagCombination,
        (_, ChangeLogEntityTypes.Group) when timeline.Schema.BaseType?.Name == ChangeLogSchemas.GroupList.Type.Name => ReportGroupType.Tag,
        ("CyveTor/Applications", ChangeLogEntityTypes.Group) => ReportGroupType.Application,
        ("CyveTor/Documents", ChangeLogEntityTypes.Group) => ReportGroupType.Document,
        ("CyveTor/ComputerUsage", ChangeLogEntityTypes.Group) => ReportGroupType.ComputerUsage,
        _ => null
    };

    /// <summary>
    /// The display key of a group (its key, else its name) or of a group list (its tags joined).
    /// </summary>
    public static string GetDisplayKey(ChangeLogIndex index, string entityTypeName, int entityId, EntityValues values) =>
        entityTypeName == ChangeLogEntityTypes.GroupList
            ? index.GetTags(null, entityId).GetDisplayKey()
            : values["key"] as string ?? values[ChangeLogEntityTypes.NameField] as string ?? string.Empty;

    private async Task<int?> GetEntityIdAsync(string timelinePublishKey, string entityTypeName, int commonGroupId, CancellationToken cancellationToken)
    {
        var timeline = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.PublishKey == timelinePublishKey && t.PublicChangeLog != null);
        if (timeline == null || GetGroupType(timeline, entityTypeName) is not { } groupType)
        {
            return null;
        }

        var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
        return index.GetEntities(entityTypeName)
            .Where(e => CommonGroup.CreateId(groupType, GetDisplayKey(index, entityTypeName, e.EntityId, e.Values)) == commonGroupId)
            .Select(e => (int?)e.EntityId)
            .FirstOrDefault();
    }
}
