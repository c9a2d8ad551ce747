namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// A user's own work time rules; a null part follows the server's rule.
/// </summary>
public record CustomWorkTimeSettings(int OwnerId, ExpectedWorkHoursSettings? ExpectedWorkHours, RequiredPresenceSettings? RequiredPresence);
