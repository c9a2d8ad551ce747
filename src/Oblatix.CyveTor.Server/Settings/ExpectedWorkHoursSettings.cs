namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// How many hours a day users are expected to work, where that is checked.
/// </summary>
public record ExpectedWorkHoursSettings(bool Enabled, double Hours);
