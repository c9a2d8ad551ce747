using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// The timelines of a device's owner by device, the hour the day starts at and whether the server keeps timelines
/// of its own for them.
/// </summary>
public record GetTimelinesForEnvironmentResponse(int ShiftDayStartHours, TimelineUserModel[] Users, bool ServerTimelineExists);
