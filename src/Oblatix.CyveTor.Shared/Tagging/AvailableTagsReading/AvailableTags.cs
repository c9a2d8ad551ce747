namespace Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;

/// <summary>
/// The tags a user may pick from: the allowed combinations (empty: any), the recent ones and the billable label.
/// </summary>
public record AvailableTags(string[] ServerTags, RecentTag[] Tags, string? BillableLabel);
