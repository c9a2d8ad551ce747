namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Reads the groups and activity times of the timelines as reports need them.
/// </summary>
public interface IActivityReportDatabase
{
    EntityReportDatabase EntityReportDatabase { get; }

    /// <summary>
    /// The common groups of the type with the display keys; at most one per key.
    /// </summary>
    Task<CommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] displayKeys, CancellationToken cancellationToken);

    /// <summary>
    /// The activity times of the timelines with the publish keys that have activities.
    /// </summary>
    IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys, CancellationToken cancellationToken);
}
