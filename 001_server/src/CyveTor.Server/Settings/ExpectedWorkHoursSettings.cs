/*
 * Work-hours target settings, plus a variant with optional hours.
 */
namespace Oblatix.CyveTor.Server.Settings;

public record ExpectedWorkHoursSettings(bool Enabled, double Hours);

public record NullableExpectedWorkHoursSettings(bool Enabled, double? Hours);
