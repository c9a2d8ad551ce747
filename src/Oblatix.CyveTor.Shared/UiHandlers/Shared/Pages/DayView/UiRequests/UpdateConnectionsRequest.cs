using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Has the tag sources (connections such as calendars) read anew.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record UpdateConnectionsRequest : IRequest<Unit>;
