using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks for the current user's client settings that the day view follows.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetUserClientSettingsRequest : IRequest<GetUserClientSettingsResponse>;
