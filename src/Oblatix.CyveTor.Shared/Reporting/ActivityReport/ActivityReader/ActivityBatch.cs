namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// The activities a query read, by key.
/// </summary>
public record ActivityBatch(IReadOnlyDictionary<ActivityKey, ActivityReaderActivity> Activities);
