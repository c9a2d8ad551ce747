namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// What counts as active (work) time: the computer usage the trackers record, or the time tagged with the listed tags.
/// </summary>
public enum ActiveTimeSource
{
    ComputerUsage,
    TagList
}
