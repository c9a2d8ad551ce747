using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks whether the current user may edit the tags of any other user.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetCanEditAsAnotherUserRequest : IRequest<GetCanEditAsAnotherUserResponse>;
