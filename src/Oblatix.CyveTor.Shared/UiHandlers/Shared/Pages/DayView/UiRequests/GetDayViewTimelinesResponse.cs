using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// The day view's timelines by user and device, and the hour the day starts at.
/// </summary>
public record GetDayViewTimelinesResponse(int ShiftDayStartHours, TimelineUserModel[] Users);
