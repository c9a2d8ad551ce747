namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Who writes a timeline's changes: a tracker on its device, the server (the server tag timelines) or an external
/// writer such as the server's auto tagging.
/// </summary>
public enum TimelineMaster
{
    Device,
    Server,
    External
}
