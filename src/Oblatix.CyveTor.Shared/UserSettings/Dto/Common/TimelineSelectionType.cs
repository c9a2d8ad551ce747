namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// How the day view shows the time selected on the timelines.
/// </summary>
public enum TimelineSelectionType
{
    Highlight
}
