using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Copies a day's auto tags (from one auto tag timeline, or all where null) to the tags of a user (null: the
/// current user), by tag mode ("Overwrite", "Both", "MergeTags").
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record TransferAutoTagsToTagsRequest(int? UserId, DateOnly Date, string TagMode, string? TimelineKey) : IRequest<TransferAutoTagsToTagsResponse>;
