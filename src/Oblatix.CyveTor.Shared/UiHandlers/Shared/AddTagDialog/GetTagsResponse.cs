namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>
/// The tags to offer: the allowed combinations (empty: any), the recently used ones and the label of billable tags.
/// </summary>
public record GetTagsResponse(string[] ServerTags, RecentTagModel[] RecentTags, string? BillableLabel);
