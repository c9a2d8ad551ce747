/*
 * Performs screenshot operations against the container held by ScreenshotCloudBlobContainer,
 * translating each local path into a blob name through AzureBlobScreenshotDirectoryMapper and
 * translating listed names back. Every public method runs inside a Profiler.Task scope that is
 * disposed when the method returns. The mapper's Configure must already have run, since every
 * translation depends on the separator it sets.
 */
using Azure;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Shared.ScreenshotStorage.AzureBlob.Blob.Container;

namespace Shared.ScreenshotStorage.AzureBlob.Blob;

public class AzureBlobService
{
    private readonly ScreenshotCloudBlobContainer _screenshotCloudBlobContainer;
    private readonly AzureBlobScreenshotDirectoryMapper _directoryMapper;

    public AzureBlobService(
        ScreenshotCloudBlobContainer screenshotCloudBlobContainer,
        AzureBlobScreenshotDirectoryMapper directoryMapper)
    {
        _screenshotCloudBlobContainer = screenshotCloudBlobContainer;
        _directoryMapper = directoryMapper;
    }

    public async Task<ScreenshotPathWithSize[]> GetVirtualDirectoryBlobsAsync(string directoryPath, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.GetVirtualDirectoryBlobsAsync");

        var mappedVirtualDirectory = _directoryMapper.GetMappedVirtualDirectory(directoryPath);
        return await _screenshotCloudBlobContainer.BlobContainer
            .ListBlobsAsync(mappedVirtualDirectory, cancellationToken)
            .Select(b => new ScreenshotPathWithSize(_directoryMapper.GetLocalPath(b), b.Properties.ContentLength!.Value))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string[]> GetVirtualDirectorySubDirectoriesAsync(string directoryPath, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.GetVirtualDirectorySubDirectoriesAsync");

        var mappedVirtualDirectory = _directoryMapper.GetMappedVirtualDirectory(directoryPath);
        return await _screenshotCloudBlobContainer.BlobContainer
            .ListSubDirectoriesAsync(mappedVirtualDirectory, cancellationToken)
            .Select(b => Path.GetFileName(_directoryMapper.GetLocalDirectory(b)))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null rather than throwing when the blob is absent, so callers can test for existence
    /// with one properties request.
    /// </summary>
    public async Task<ScreenshotPathWithSize?> GetExistingBlobReferenceFromServerOrDefaultAsync(string filePath, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.GetExistingBlobReferenceFromServerOrDefaultAsync");

        var virtualDirectory = _directoryMapper.GetMappedVirtualPath(filePath);
        try
        {
            var blobClient = _screenshotCloudBlobContainer.BlobContainer.GetBlobClient(virtualDirectory);
            var response = await blobClient.GetPropertiesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // The blob name is mapped back, so on Windows "\a\b.png" becomes "a/b.png" for the
            // request and "a\b.png" in the result.
            return new ScreenshotPathWithSize(_directoryMapper.GetLocalPath(virtualDirectory), response.Value.ContentLength);
        }
        catch (RequestFailedException ex) when (ex.ErrorCode == BlobErrorCode.BlobNotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when a blob was actually deleted, and false when none existed.
    /// </summary>
    public async Task<bool> DeleteIfExistsAsync(ScreenshotPathWithSize filePathWithSize, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.DeleteIfExistsAsync");

        var virtualDirectory = _directoryMapper.GetMappedVirtualPath(filePathWithSize.Path);
        return await _screenshotCloudBlobContainer.BlobContainer
            .GetBlobClient(virtualDirectory)
            .DeleteIfExistsAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<long> UploadScreenshotAsync(string filePath, Stream content, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.UploadScreenshotAsync");

        var blobPath = _directoryMapper.GetMappedVirtualPath(filePath);
        var blockBlobClient = _screenshotCloudBlobContainer.BlobContainer.GetBlockBlobClient(blobPath);

        // The wrapper counts the bytes the upload reads from content, giving the stored size
        // without needing the source stream's Length.
        await using var countingStream = new ReadOnlyCountingStream(content);
        await blockBlobClient.UploadAsync(countingStream, new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = ContentTypes.Get(Path.GetExtension(filePath))
                }
            }, cancellationToken)
            .ConfigureAwait(false);

        // Read after UploadAsync completes, so it covers the whole transferred body.
        return countingStream.BytesRead;
    }

    public async Task<Stream> DownloadScreenshotBlobAsync(string filePath, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("AzureBlobService.DownloadScreenshotBlobAsync");

        var blobPath = _directoryMapper.GetMappedVirtualPath(filePath);
        var blobClient = _screenshotCloudBlobContainer.BlobContainer.GetBlobClient(blobPath);

        // The caller owns the returned stream; unlike the store provider, a missing blob is not
        // translated into FileNotFoundException here.
        return await blobClient
            .OpenReadAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }
}
