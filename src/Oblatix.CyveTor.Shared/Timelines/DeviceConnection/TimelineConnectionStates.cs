namespace Oblatix.CyveTor.Shared.Timelines.DeviceConnection;

/// <summary>
/// Whether a timeline's device still publishes to it: a timeline is disconnected once its device publishes a new
/// timeline of the same schema in its place.
/// </summary>
public enum TimelineConnectionStates
{
    Connected,
    Disconnected
}
