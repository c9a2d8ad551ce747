namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A tag activity of a timeline, in local times, with its tag combination and notes, and when it was created where
/// that is known.
/// </summary>
public record ActivityReportActivity(int ActivityId, DateTime StartTime, DateTime EndTime, ActivityReportGroupList GroupList, string? Notes)
{
    public DateTime? CreatedUtcTime { get; init; }

    public DateTime? GetCreatedUtcTime() => CreatedUtcTime;
}
