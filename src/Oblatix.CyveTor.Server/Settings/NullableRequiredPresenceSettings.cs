using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// A user's own required presence: off, or on from one time of day to another.
/// </summary>
public record NullableRequiredPresenceSettings(bool Enabled, TimeOnlySeconds? StartTimeOfDay, TimeOnlySeconds? EndTimeOfDay);
