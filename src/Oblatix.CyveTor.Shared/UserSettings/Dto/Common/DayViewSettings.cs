namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// The day view's settings: how a selection is shown and to how many minutes a selection snaps.
/// </summary>
public class DayViewSettings
{
    public TimelineSelectionType TimelineSelectionType { get; set; }

    public int TimeSnapInMinutes { get; set; }
}
