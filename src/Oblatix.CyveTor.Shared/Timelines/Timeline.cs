namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A timeline that a tracker publishes: one per owner and environment (device). <see cref="PublishKey"/> changes
/// when the timeline is published anew under the same key.
/// </summary>
public record Timeline(string TimelineKey, string PublishKey, int OwnerId, string EnvironmentId);
