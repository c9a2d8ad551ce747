namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// The screenshot settings the web app's general settings carry: whether screenshots are enabled.
/// </summary>
public record GeneralScreenshotsSettings(bool Enabled);
