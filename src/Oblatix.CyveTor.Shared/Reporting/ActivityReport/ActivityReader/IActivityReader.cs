namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities of the timelines the current user may view.
/// </summary>
public interface IActivityReader
{
    Task<ActivityBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken);
}
