namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// How timesheet durations are rounded to the accuracy: not at all, to the nearest, up (top), down (bottom), or to the
/// nearest while keeping the total of the rounded durations that of the durations.
/// </summary>
public enum RoundingOption
{
    None,
    Nearest,
    Top,
    Bottom,
    KeepSameTotal
}
