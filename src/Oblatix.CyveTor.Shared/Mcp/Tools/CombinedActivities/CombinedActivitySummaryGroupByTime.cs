namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// The time buckets a combined activity summary can be grouped into.
/// </summary>
public enum CombinedActivitySummaryGroupByTime
{
    Year,
    Month,
    Week,
    Day,
    Hour
}
