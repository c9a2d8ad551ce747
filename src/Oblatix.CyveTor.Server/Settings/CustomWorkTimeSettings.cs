namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// A user's own work time rules; a null part follows the server's rule.
/// </summary>
public class CustomWorkTimeSettings
{
    public int OwnerId { get; set; }

    public NullableExpectedWorkHoursSettings? ExpectedWorkHours { get; set; }

    public NullableRequiredPresenceSettings? RequiredPresence { get; set; }
}
