namespace Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

/// <summary>
/// The colour theme of the web UI: the one the system (browser) prefers, or always light or dark.
/// </summary>
public enum Themes
{
    SystemSetting,
    ForcedLight,
    ForcedDark,
    Dark = ForcedDark
}
