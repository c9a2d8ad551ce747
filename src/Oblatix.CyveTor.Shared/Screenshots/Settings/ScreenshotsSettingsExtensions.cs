using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// Reads and writes the screenshot settings.
/// </summary>
public static class ScreenshotsSettingsExtensions
{
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings?>("screenshots") ?? new ScreenshotsSettings(false, null, null, null, true);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsWriter writer, ScreenshotsSettings settings) => writer.Update("screenshots", settings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsWriter writer, bool enabled) => writer.Update("screenshots.enabled", enabled);

    /// <summary>
    /// The storage provider's name: the configured one, else the server's default ("LocalDisk").
    /// </summary>
    public static string GetScreenshotStorageProviderName(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetScreenshotsSettings().StorageProviderName ?? ScreenshotStorageConfigurationService.DefaultProviderName ?? "LocalDisk";

    /// <summary>
    /// The largest width or height, in pixels, trackers scale screenshots to (<c>screenshots.maxScreenshotSize</c>).
    /// </summary>
    public static int GetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.maxScreenshotSize") ?? 1920;

    /// <summary>
    /// The image quality, 1–100, trackers save screenshots with (<c>screenshots.quality</c>).
    /// </summary>
    public static int GetScreenshotsQuality(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.quality") ?? 70;

    /// <summary>
    /// The fewest seconds between two screenshots (<c>screenshots.minInterval</c>).
    /// </summary>
    public static int GetScreenshotsMinInterval(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.minInterval") ?? 60;
}
