namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// Tracker settings for some users and teams: JSON that, while the profile is enabled, overrides the global settings
/// for them.
/// </summary>
public record ClientSettingsProfile(string Name, bool Enabled, string? Settings, int[]? UserIds, int[]? TeamIds);
