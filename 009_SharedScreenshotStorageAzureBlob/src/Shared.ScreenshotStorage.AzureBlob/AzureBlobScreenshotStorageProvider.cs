/*
 * Stores screenshots in Azure blobs. The directory builder turns user, environment and date values
 * into virtual directory paths, and the blob service lists, reads, uploads and deletes blobs under
 * those paths. The levels nest from root to user to device to capture. Listing one level returns
 * the child directories of the level above it. Deleting a level deletes each blob found under its
 * path, one request at a time. EstablishStorageEnvironmentAsync initializes the shared blob
 * container and then configures the directory mapper.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Shared.ScreenshotStorage.AzureBlob.Blob;
using Shared.ScreenshotStorage.AzureBlob.Blob.Container;

namespace Shared.ScreenshotStorage.AzureBlob;

public class AzureBlobScreenshotStorageProvider : IScreenshotStorageProvider
{
    private readonly ScreenshotDirectoryBuilder _screenshotDirectoryBuilder;
    private readonly AzureBlobService _cyveTorScreenshotDirectoryService;
    private readonly AzureBlobScreenshotDirectoryMapper _directoryMapper;
    private readonly ScreenshotCloudBlobContainer _screenshotCloudBlobContainer;

    public AzureBlobScreenshotStorageProvider(
        ScreenshotDirectoryBuilder screenshotDirectoryBuilder, AzureBlobService cyveTorScreenshotDirectoryService,
        AzureBlobScreenshotDirectoryMapper directoryMapper, ScreenshotCloudBlobContainer screenshotCloudBlobContainer)
    {
        _screenshotDirectoryBuilder = screenshotDirectoryBuilder;
        _cyveTorScreenshotDirectoryService = cyveTorScreenshotDirectoryService;
        _directoryMapper = directoryMapper;
        _screenshotCloudBlobContainer = screenshotCloudBlobContainer;
    }

    /// <summary>
    /// Lists the screenshot blobs, with their sizes, under the capture-level directory for one
    /// user, environment and date.
    /// </summary>
    public Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken)
    {
        var captureLevelDirectory = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date);

        return _cyveTorScreenshotDirectoryService.GetVirtualDirectoryBlobsAsync(captureLevelDirectory.Path, cancellationToken);
    }

    /// <summary>
    /// Capture-level directories are the children of the device-level path, so listing its
    /// sub-directories returns them.
    /// </summary>
    public Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken)
    {
        var deviceLevelDirectory = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId);

        return _cyveTorScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(deviceLevelDirectory.Path, cancellationToken);
    }

    /// <summary>
    /// Unlike the other user-level members, this one takes a non-null user id.
    /// </summary>
    public Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken)
    {
        var userLevelDirectory = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);

        return _cyveTorScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(userLevelDirectory.Path, cancellationToken);
    }

    /// <summary>
    /// The root is built as a plain path string, while the other levels expose their path through a
    /// Path property.
    /// </summary>
    public Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken)
    {
        var rootDirectory = _screenshotDirectoryBuilder.BuildRootDirectory();

        return _cyveTorScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(rootDirectory, cancellationToken);
    }

    /// <summary>
    /// Uses the same blob-service lookup that DeleteScreenshotAsync relies on to decide whether
    /// there is anything to delete.
    /// </summary>
    public Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken)
    {
        return _cyveTorScreenshotDirectoryService.GetExistingBlobReferenceFromServerOrDefaultAsync(filePath, cancellationToken);
    }
    public Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
    {
        return _cyveTorScreenshotDirectoryService.DownloadScreenshotBlobAsync(filePath, cancellationToken);
    }

    public Task<long> UploadScreenshotAsync(string filePath, Stream content, CancellationToken cancellationToken)
    {
        return _cyveTorScreenshotDirectoryService.UploadScreenshotAsync(filePath, content, cancellationToken);
    }

    public Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string environmentId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken)
    {
        // When the caller says the directory is empty, no listing or delete request is made and
        // true is returned at once.
        if (assumeEmpty)
            return Task.FromResult(true);

        var captureLevelDirectory = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date);
        return DeleteVirtualDirectoryContentsAsync(captureLevelDirectory.Path, cancellationToken);
    }
    public Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken)
    {
        var deviceLevelDirectory = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId);
        return DeleteVirtualDirectoryContentsAsync(deviceLevelDirectory.Path, cancellationToken);
    }
    public Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken)
    {
        var userLevelDirectory = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);
        return DeleteVirtualDirectoryContentsAsync(userLevelDirectory.Path, cancellationToken);
    }

    /// <summary>
    /// Returns null in two cases: the lookup finds nothing, or the delete reports nothing removed.
    /// Otherwise it returns the reference that was looked up before deletion, so the caller gets
    /// the path and size of what was removed.
    /// </summary>
    public async Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken)
    {
        var serverScreenshot = await _cyveTorScreenshotDirectoryService
            .GetExistingBlobReferenceFromServerOrDefaultAsync(filePath, cancellationToken)
            .ConfigureAwait(false);

        if (serverScreenshot == null || !await _cyveTorScreenshotDirectoryService.DeleteIfExistsAsync(serverScreenshot, cancellationToken).ConfigureAwait(false))
            return null;

        return serverScreenshot;
    }

    public async Task EstablishStorageEnvironmentAsync(string customDirectory, bool ensureWritable, CancellationToken cancellationToken)
    {
        // The container is initialized before the mapper is configured, and the mapper is the same
        // single instance the copy provider uses.
        await _screenshotCloudBlobContainer.InitializeAsync(cancellationToken).ConfigureAwait(false);
        _directoryMapper.Configure();
    }

    /// <summary>
    /// Attempts every blob even after one delete reports false, and returns false if any did. An
    /// empty directory makes no delete calls and returns true.
    /// </summary>
    private async Task<bool> DeleteVirtualDirectoryContentsAsync(string directoryPath, CancellationToken cancellationToken)
    {
        var success = true;
        var filesInDirectory = await _cyveTorScreenshotDirectoryService.GetVirtualDirectoryBlobsAsync(directoryPath, cancellationToken).ConfigureAwait(false);

        foreach (var file in filesInDirectory)
        {
            var deleteResult = await _cyveTorScreenshotDirectoryService.DeleteIfExistsAsync(file, cancellationToken).ConfigureAwait(false);
            // The bitwise AND does not short-circuit, so the result stays false once any delete
            // fails.
            success &= deleteResult;
        }

        return success;
    }
}
