using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Turns the daily copy of auto tags to tags on (from today) or off for a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record SaveAutoTagTransferScheduledRequest(int? UserId, bool Enabled) : IRequest<Unit>;
