/*
 * Keeps screenshots as plain files under the folders the directory builder gives for the root,
 * user, device and capture date. Listings read a missing folder as empty and sort in ordinal
 * order. Uploads are written to a temporary file and moved onto the target only once fully copied.
 * Deleting a screenshot also removes its folder once that folder is empty.
 */
namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The default screenshot store ("LocalDisk"): files in the folders of the <see cref="ScreenshotDirectoryBuilder"/>.
/// </summary>
public class LocalDiskScreenshotStorageProvider(ScreenshotDirectoryBuilder directoryBuilder) : IScreenshotStorageProvider
{
    public Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken)
    {
        var directory = new DirectoryInfo(directoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date).Path);
        // Ordinal order by full path. Names made by ScreenshotCaptureFile.CreateFileName begin
        // with their UTC time, so for those files this is also time order.
        return Task.FromResult(directory.Exists
            ? directory.GetFiles().Select(f => new ScreenshotPathWithSize(f.FullName, f.Length)).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray()
            : []);
    }

    public Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken) =>
        Task.FromResult(GetSubdirectories(directoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Path));

    public Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult(GetSubdirectories(directoryBuilder.BuildUserLevelDirectory(userId).Path));

    /// <summary>
    /// Opened for async reads and shared with other readers; a missing file throws here.
    /// </summary>
    public Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));

    public async Task<long> UploadScreenshotAsync(string filePath, Stream content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // The copy lands beside the target, so the move stays within one folder.
        var temporaryPath = filePath + ".uploading";
        try
        {
            await using (var file = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // A failed or cancelled copy leaves no partial file behind, and the error still
            // propagates.
            File.Delete(temporaryPath);
            throw;
        }

        // Overwrites a screenshot already at the path.
        File.Move(temporaryPath, filePath, true);
        return new FileInfo(filePath).Length;
    }

    public Task<ScreenshotPathWithSize?> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken)
    {
        var file = new FileInfo(filePath);
        if (!file.Exists)
        {
            return Task.FromResult<ScreenshotPathWithSize?>(null);
        }

        // The path and size are taken before the file is deleted.
        var deleted = new ScreenshotPathWithSize(file.FullName, file.Length);
        file.Delete();
        // Only the file's own folder is removed when empty; its parent folders stay.
        if (file.Directory is { } directory && !directory.EnumerateFileSystemInfos().Any())
        {
            directory.Delete();
        }

        return Task.FromResult<ScreenshotPathWithSize?>(deleted);
    }

    public Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken)
    {
        var directory = directoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Path;
        if (Directory.Exists(directory))
        {
            // Removes the device's folders with all their contents; the result is true even when
            // nothing existed.
            Directory.Delete(directory, true);
        }

        return Task.FromResult(true);
    }

    public async Task EstablishStorageEnvironmentAsync(string? customDirectory, bool ensureWritable, CancellationToken cancellationToken)
    {
        var directory = customDirectory ?? directoryBuilder.BuildRootDirectory();
        Directory.CreateDirectory(directory);
        if (ensureWritable)
        {
            // A unique probe name keeps concurrent checks apart. In a store that cannot be written
            // to, the write or delete throws, and the startup service logs IO and access errors.
            var probe = Path.Combine(directory, $".write-test-{Guid.NewGuid():N}");
            await File.WriteAllTextAsync(probe, "", cancellationToken).ConfigureAwait(false);
            File.Delete(probe);
        }
    }

    /// <summary>
    /// Folder names only, without paths, sorted in ordinal order.
    /// </summary>
    private static string[] GetSubdirectories(string path) =>
        Directory.Exists(path) ? Directory.GetDirectories(path).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToArray() : [];
}
