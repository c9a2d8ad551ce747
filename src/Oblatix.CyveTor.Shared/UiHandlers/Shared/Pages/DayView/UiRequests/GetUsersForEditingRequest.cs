using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks for the users whose tags the current user may edit.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetUsersForEditingRequest : IRequest<GetUsersForEditingResponse>;
