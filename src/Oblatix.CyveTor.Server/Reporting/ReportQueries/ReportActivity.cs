using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

/// <summary>
/// An activity of a report's timeline, cut to the report's span, in local times, with the values of its group where
/// it has one.
/// </summary>
public record ReportActivity(Timeline Timeline, TimelineActivity Activity, EntityValues? Group, DateTime Start, DateTime End)
{
    public TimeSpan Duration => End - Start;

    public string? GroupKey => Group?["key"] as string ?? GroupName;

    public string? GroupName => Group?[ChangeLogEntityTypes.NameField] as string;

    /// <summary>
    /// The group that categories and productivity are assigned to: the application, document or web site; none for
    /// the activities of other timelines.
    /// </summary>
    public AssignmentGroup? GetAssignmentGroup() => (Timeline.Schema.Type.Name, GroupKey) switch
    {
        (_, null) => null,
        ("CyveTor/Applications", { } key) => new AssignmentGroup(AssignmentGroupType.Application, key),
        ("CyveTor/Documents", { } key) => new AssignmentGroup(
            string.Equals(Group?["groupType"] as string, nameof(AssignmentGroupType.WebSite), StringComparison.OrdinalIgnoreCase)
                ? AssignmentGroupType.WebSite
                : AssignmentGroupType.Document, key),
        _ => null
    };
}
