namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// When a timeline's activities start and end, in local times, for the timeline with the publish key.
/// </summary>
public record TimelineActivitySummary(string TimelinePublishKey, DateTime FirstActivityStartTime, DateTime LastActivityEndTime);
