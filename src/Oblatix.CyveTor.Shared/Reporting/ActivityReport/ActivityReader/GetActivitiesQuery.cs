namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Which activities to read.
/// </summary>
public abstract record GetActivitiesQuery
{
    /// <summary>
    /// The activities of the timelines with the keys that overlap FromTime..ToTime (local times), of the groups or tag
    /// combinations with the keys (null: of all).
    /// </summary>
    public sealed record General(string[] TimelineKeys, DateTime FromTime, DateTime ToTime, string[]? GroupKeys) : GetActivitiesQuery;
}
