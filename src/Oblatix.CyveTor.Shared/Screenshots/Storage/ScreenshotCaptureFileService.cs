/*
 * Passes the stream to the storage provider under the path already chosen for the capture file and
 * returns the provider's result.
 */
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Writes uploaded screenshots to the screenshot store.
/// </summary>
public class ScreenshotCaptureFileService(IScreenshotStorageProvider storageProvider)
{
    /// <summary>
    /// Only the capture file's FilePath is used; this method does not read or rewind the stream
    /// itself.
    /// </summary>
    public Task<long> SaveScreenshotAsync(Stream content, ScreenshotCaptureFile captureFile, CancellationToken cancellationToken) =>
        storageProvider.UploadScreenshotAsync(captureFile.FilePath, content, cancellationToken);
}
