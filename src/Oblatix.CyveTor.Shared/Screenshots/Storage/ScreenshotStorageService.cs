using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Places uploaded screenshots in the store: a file per screenshot in its device's folder of the capture day (UTC).
/// </summary>
public class ScreenshotStorageService(ScreenshotDirectoryBuilder directoryBuilder)
{
    public ScreenshotCaptureFile CreateCaptureFile(int userId, string storageId, DateTimeOffset time, int width, int height, long sequence,
        bool? isApplicationChange, string extension)
    {
        var directory = directoryBuilder.BuildCaptureLevelDirectory(userId, storageId, time.UtcDateTime.Date).Path;
        var fileName = ScreenshotCaptureFile.CreateFileName(time, width, height, sequence, isApplicationChange, extension);
        return new ScreenshotCaptureFile(userId, storageId, time, width, height, sequence, isApplicationChange, extension, Path.Combine(directory, fileName));
    }
}
