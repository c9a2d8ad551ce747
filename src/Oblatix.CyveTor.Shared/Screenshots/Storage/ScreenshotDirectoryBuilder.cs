using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The folders of the screenshot store: the root (on the local disk the setting's folder, else Screenshots in the data
/// folder; in another storage, such as a blob container, the storage's own root), a folder per user (user id), per
/// device (storage id) and per capture day (yyyy-MM-dd, UTC).
/// </summary>
public class ScreenshotDirectoryBuilder(GlobalAppSettings appSettings)
{
    public string BuildRootDirectory()
    {
        var snapshot = appSettings.GetSnapshot();
        if (snapshot.GetScreenshotStorageProviderName() != "LocalDisk")
        {
            return "";
        }

        return snapshot.GetScreenshotsSettings().Dir is { Length: > 0 } dir
            ? Path.GetFullPath(dir, snapshot.DataDir())
            : Path.Combine(snapshot.DataDir(), "Screenshots");
    }

    public ScreenshotDirectory BuildUserLevelDirectory(int? userId) =>
        new(Path.Combine(BuildRootDirectory(), (userId ?? 0).ToString(CultureInfo.InvariantCulture)));

    public ScreenshotDirectory BuildDeviceLevelDirectory(int? userId, string storageId) =>
        new(Path.Combine(BuildUserLevelDirectory(userId).Path, storageId));

    public ScreenshotDirectory BuildCaptureLevelDirectory(int? userId, string storageId, DateTime date) =>
        new(Path.Combine(BuildDeviceLevelDirectory(userId, storageId).Path, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
}
