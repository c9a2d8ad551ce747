namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// The screenshot settings (<c>screenshots</c>): whether trackers upload screenshots, the folder they are kept in
/// (null: Screenshots in the data folder), the storage provider (null: the default one), how many days they are kept
/// (null: for ever) and whether thumbnails are offered.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? StorageProviderName, int? KeepDays, bool GenerateThumbnails);
