using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities;

/// <summary>
/// Cuts the activities of combined activities down to the requested fields and collects the activities, timelines,
/// groups and environments tables they refer to. A field with a summary type or timeline type applies only to the
/// activities of that type; an activity that no field applies to is left out.
/// </summary>
public class CombinedActivityTables(FieldToInclude[] fields, bool withEnvironments)
{
    private static readonly string[] ActivityColumns =
        ["name", "notes", "status", "virtualDesktop", "workplace", "remoteClientAddress", "gitRepository", "gitBranch"];

    private static readonly string[] TimelineColumns = ["key", "type"];
    private static readonly string[] GroupColumns = ["key", "name", "summaryType"];

    private readonly McpRefTableBuilder<ActivityModel> _activities = new();
    private readonly McpRefTableBuilder<ActivityTimelineModel> _timelines = new();
    private readonly McpRefTableBuilder<ActivityGroupModel> _groups = new();
    private readonly McpRefTableBuilder<string> _environments = new();

    /// <summary>
    /// The activity, timeline and group fields, <c>'&lt;table&gt;/&lt;column&gt;'</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> Fields = ActivityColumns.Select(c => "activity/" + c)
        .Concat(TimelineColumns.Select(c => "timeline/" + c))
        .Concat(GroupColumns.Select(c => "group/" + c))
        .ToArray();

    private readonly bool _hasFields = fields.Any(f => Fields.Contains(f.Name, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Whether any activity, timeline, group or environment field is requested, so that blocks refer to activities.
    /// </summary>
    public bool HasActivityDetails => _hasFields || withEnvironments;

    /// <summary>
    /// The activity with only the requested fields that apply to it (and its environment, where environments are
    /// requested); null where no field applies.
    /// </summary>
    public ActivityModel? Project(ActivityModel activity)
    {
        var applying = fields.Where(f => Applies(f, activity)).Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasTimelineFields = TimelineColumns.Any(c => applying.Contains("timeline/" + c));
        var group = activity.Group is { } g && GroupColumns.Any(c => applying.Contains("group/" + c))
            ? new ActivityGroupModel(Value(applying, "group/key", g.Key) ?? "", Value(applying, "group/name", g.Name) ?? "",
                Value(applying, "group/summaryType", g.SummaryType) ?? "")
            : null;
        if (group == null && !hasTimelineFields && !ActivityColumns.Any(c => applying.Contains("activity/" + c)) && (_hasFields || !withEnvironments))
        {
            return null;
        }

        var timeline = activity.Timeline is { } t && (hasTimelineFields || withEnvironments)
            ? new ActivityTimelineModel(Value(applying, "timeline/key", t.Key) ?? "", Value(applying, "timeline/type", t.Type) ?? "",
                withEnvironments ? t.EnvironmentId : null)
            : null;
        return new ActivityModel(Value(applying, "activity/name", activity.Name), Value(applying, "activity/notes", activity.Notes),
            Value(applying, "activity/status", activity.Status), Value(applying, "activity/virtualDesktop", activity.VirtualDesktop),
            Value(applying, "activity/workplace", activity.Workplace), Value(applying, "activity/remoteClientAddress", activity.RemoteClientAddress),
            Value(applying, "activity/gitRepository", activity.GitRepository), Value(applying, "activity/gitBranch", activity.GitBranch),
            group, timeline);
    }

    public int GetActivityRef(ActivityModel activity) => _activities.GetRef(activity);

    public int GetEnvironmentRef(string environmentId) => _environments.GetRef(environmentId);

    /// <summary>
    /// The activities referred to so far: <c>ref</c>, the requested activity columns, and the refs of their groups and
    /// timelines where those are requested.
    /// </summary>
    public McpTableModel CreateActivities()
    {
        var columns = new[] { "ref" }.Concat(Requested("activity/", ActivityColumns))
            .Concat(Requested("group/", GroupColumns).Any() ? ["groupRef"] : [])
            .Concat(Requested("timeline/", TimelineColumns).Any() || withEnvironments ? ["timelineRef"] : [])
            .ToArray();
        var selectors = new Dictionary<string, Func<(int Ref, ActivityModel Item), object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "name", row => row.Item.Name },
            { "notes", row => row.Item.Notes },
            { "status", row => row.Item.Status },
            { "virtualDesktop", row => row.Item.VirtualDesktop },
            { "workplace", row => row.Item.Workplace },
            { "remoteClientAddress", row => row.Item.RemoteClientAddress },
            { "gitRepository", row => row.Item.GitRepository },
            { "gitBranch", row => row.Item.GitBranch },
            { "groupRef", row => row.Item.Group == null ? null : _groups.GetRef(row.Item.Group) },
            { "timelineRef", row => row.Item.Timeline == null ? null : _timelines.GetRef(row.Item.Timeline) },
        };
        return McpTableFactory.Create(_activities.Rows, columns, selectors);
    }

    /// <summary>
    /// The timelines the activities refer to (call after <see cref="CreateActivities"/>); null where none is.
    /// </summary>
    public McpTableModel? CreateTimelines() => McpTableFactory.CreateIfNotEmpty(_timelines.Rows,
        new[] { "ref" }.Concat(Requested("timeline/", TimelineColumns)).Concat(withEnvironments ? ["environmentRef"] : []).ToArray(),
        new Dictionary<string, Func<(int Ref, ActivityTimelineModel Item), object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "key", row => row.Item.Key },
            { "type", row => row.Item.Type },
            { "environmentRef", row => row.Item.EnvironmentId == null ? null : _environments.GetRef(row.Item.EnvironmentId) },
        });

    /// <summary>
    /// The groups the activities refer to (call after <see cref="CreateActivities"/>); null where none is.
    /// </summary>
    public McpTableModel? CreateGroups() => McpTableFactory.CreateIfNotEmpty(_groups.Rows,
        new[] { "ref" }.Concat(Requested("group/", GroupColumns)).ToArray(),
        new Dictionary<string, Func<(int Ref, ActivityGroupModel Item), object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "key", row => row.Item.Key },
            { "name", row => row.Item.Name },
            { "summaryType", row => row.Item.SummaryType },
        });

    /// <summary>
    /// The environments the timelines and screenshots refer to (call last); null where none is.
    /// </summary>
    public McpTableModel? CreateEnvironments() => McpTableFactory.CreateIfNotEmpty(_environments.Rows, ["ref", "id"],
        new Dictionary<string, Func<(int Ref, string Item), object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "id", row => row.Item },
        });

    private IEnumerable<string> Requested(string prefix, string[] columns) =>
        columns.Where(c => fields.Any(f => string.Equals(f.Name, prefix + c, StringComparison.OrdinalIgnoreCase)));

    private static string? Value(HashSet<string> applying, string field, string? value) => applying.Contains(field) ? value : null;

    private static bool Applies(FieldToInclude field, ActivityModel activity) =>
        (field.SummaryType == null || string.Equals(activity.Group?.SummaryType, field.SummaryType.ToString(), StringComparison.Ordinal)
                                   || field.SummaryType == SummaryTypeModel.ApplicationAndTitle && activity.Group?.SummaryType == nameof(SummaryTypeModel.Application))
        && (field.TimelineType == null || string.Equals(activity.Timeline?.Type, field.TimelineType, StringComparison.OrdinalIgnoreCase));
}
