using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks for the timelines of the day view, by user and device: the current user's, or those of a user whose tags they
/// may edit; hidden devices too where asked.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetDayViewTimelinesRequest(int? UserId, bool IncludeHidden) : IRequest<GetDayViewTimelinesResponse>;
