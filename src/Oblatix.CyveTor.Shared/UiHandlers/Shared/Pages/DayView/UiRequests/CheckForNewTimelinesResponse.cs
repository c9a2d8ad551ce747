namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Whether there are timelines the day view does not show yet.
/// </summary>
public record CheckForNewTimelinesResponse(bool HasNewTimelines);
