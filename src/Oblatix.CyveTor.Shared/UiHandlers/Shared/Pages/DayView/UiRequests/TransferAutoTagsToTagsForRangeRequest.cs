using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Starts copying the auto tags of the days From..To to the tags of a user (null: the current user) in the
/// background, by tag mode.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record TransferAutoTagsToTagsForRangeRequest(int? UserId, DateOnly From, DateOnly To, string TagMode, string TimelineKey) : IRequest<Unit>;
