namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Where screenshot files are kept (the local disk, or a storage plugin), by the paths the
/// <see cref="ScreenshotDirectoryBuilder"/> makes.
/// </summary>
public interface IScreenshotStorageProvider
{
    Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken);

    Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken);

    Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken);

    Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the content under the path and tells its size.
    /// </summary>
    Task<long> UploadScreenshotAsync(string filePath, Stream content, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the file and gives it; null where there was none.
    /// </summary>
    Task<ScreenshotPathWithSize?> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken);

    Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken);

    /// <summary>
    /// Prepares the store (the folder, <paramref name="customDirectory"/> where given) and, with
    /// <paramref name="ensureWritable"/>, checks that files can be written.
    /// </summary>
    Task EstablishStorageEnvironmentAsync(string? customDirectory, bool ensureWritable, CancellationToken cancellationToken);
}
