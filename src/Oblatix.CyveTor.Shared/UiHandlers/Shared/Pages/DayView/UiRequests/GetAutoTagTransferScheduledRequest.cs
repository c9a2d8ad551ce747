using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks whether auto tags are copied to tags daily for a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetAutoTagTransferScheduledRequest(int? UserId) : IRequest<GetAutoTagTransferScheduledResponse>;
