namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// An activity by its timeline and its id there.
/// </summary>
public record ActivityKey(string TimelineKey, int ActivityId);
