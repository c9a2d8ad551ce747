namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// A user's own work time rules as the work time settings page sends them.
/// </summary>
public record CustomWorkTimeSettingsDto(
    int OwnerId,
    CustomWorkTimeSetingsType RequiredPresenceType,
    TimeSpan? RequiredPresenceFrom,
    TimeSpan? RequiredPresenceTo,
    CustomWorkTimeSetingsType ExpectedUserWorkHoursType,
    double? ExpectedUserWorkHours);
