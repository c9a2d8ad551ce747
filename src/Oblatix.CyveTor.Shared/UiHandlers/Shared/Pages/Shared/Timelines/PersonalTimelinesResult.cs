using Oblatix.CyveTor.Shared.DayStartShifting;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// A user's timelines by device for the day view, the day start shift and whether the server keeps timelines for them.
/// </summary>
public record PersonalTimelinesResult(TimelineUserModel[] Users, DayStartShift ShiftDayStart, bool ServerTimelineExists);
