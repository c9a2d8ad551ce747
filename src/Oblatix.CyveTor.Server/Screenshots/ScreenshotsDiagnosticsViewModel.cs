namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// The screenshots a device has in the store, for the diagnostics: whose device, its name, its store folder, how many
/// screenshots, their size in bytes and the time of the latest. A folder no device record names has no environment
/// id and device name.
/// </summary>
public record ScreenshotsDiagnosticsViewModel(
    int UserId,
    string UserName,
    string EnvironmentId,
    string DeviceName,
    string StorageId,
    int FileCount,
    long TotalSize,
    DateTimeOffset? LastScreenshotTime);
