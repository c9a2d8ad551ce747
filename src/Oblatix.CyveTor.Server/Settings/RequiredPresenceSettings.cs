namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The time of day users must be present, where that is checked.
/// </summary>
public record RequiredPresenceSettings(bool Enabled, TimeOnly StartTimeOfDay, TimeOnly EndTimeOfDay);
