using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks whether a user (null: the current user) has visible timelines other than those the day view shows.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record CheckForNewTimelinesRequest(string[] ExistingTimelineKeys, int? UserId) : IRequest<CheckForNewTimelinesResponse>;
