namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Activities.Timeline.Core;

/// <summary>
/// A timeline whose activities count as a user's active time (computer usage), by owner, key and device.
/// </summary>
public record ActivityTimeTimeline(int UserId, string TimelineKey, string EnvironmentId);
