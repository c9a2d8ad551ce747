using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks for the timelines of the owner of a device (environment).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetTimelinesForEnvironmentRequest(string EnvironmentId) : IRequest<GetTimelinesForEnvironmentResponse>;
