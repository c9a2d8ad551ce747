/*
 * Stores and reads screenshots in a single Azure blob container, treating "/"-separated blob names
 * as a directory tree. InitializeAsync must complete first: it builds the container client from a
 * settings snapshot and creates the container if it is missing. Until then, every other member
 * throws InvalidOperationException through the BlobContainerClient property. Reads turn a 404 into
 * FileNotFoundException, and writes open an overwriting block-blob stream whose content type comes
 * from the file extension. Listing uses a "/" delimiter, so it returns only the immediate children
 * of a path.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Screenshots.Store.Provider;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using System.Runtime.CompilerServices;

namespace Shared.ScreenshotStorage.AzureBlob;

public class AzureBlobScreenshotStoreProvider : IScreenshotStoreProvider
{
    private readonly GlobalAppSettings _appSettings;
    private BlobContainerClient? _blobContainerClient;
    /// <summary>
    /// Reached by every operation, so a call made before InitializeAsync fails here instead of on a
    /// null client.
    /// </summary>
    private BlobContainerClient BlobContainerClient => _blobContainerClient ?? throw new InvalidOperationException($"{nameof(AzureBlobScreenshotStoreProvider)} is not initialized.");

    public AzureBlobScreenshotStoreProvider(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        _blobContainerClient = _appSettings.GetSnapshot().CreateBlobContainerClient();
        await _blobContainerClient
            .CreateIfNotExistsAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Stream> OpenFileReadStreamAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var blobClient = BlobContainerClient.GetBlobClient(path);
            return await blobClient.OpenReadAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Only a 404 is translated, keeping the FileNotFoundException contract a file-system
            // store would have; other failures propagate unchanged.
            throw new FileNotFoundException("File not found", path, ex);
        }
    }

    public async Task<Stream> OpenFileWriteStreamAsync(string path, CancellationToken cancellationToken)
    {
        return await BlobContainerClient
            .GetBlockBlobClient(path)
            .OpenWriteAsync(true, new BlockBlobOpenWriteOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    ContentType = Blob.ContentTypes.Get(Path.GetExtension(path))
                }
            }, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DeleteDirectoryAsync(string path, DeleteDirectoryCondition condition, CancellationToken cancellationToken)
    {
        // With IgnoreNonEmpty the method returns without listing or deleting anything.
        if (condition == DeleteDirectoryCondition.IgnoreNonEmpty)
            return;

        // This listing has no delimiter, so it yields every blob under the prefix, nested levels
        // included, and each is deleted one request at a time.
        await foreach (var blob in BlobContainerClient
                           .GetBlobsAsync(new GetBlobsOptions { Prefix = AsPrefix(path) }, cancellationToken)
                           .ConfigureAwait(false))
        {
            await BlobContainerClient
                .DeleteBlobAsync(blob.Name, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        // A missing blob is not an error here.
        await BlobContainerClient
            .DeleteBlobIfExistsAsync(path, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public IAsyncEnumerable<string> GetDirectoriesAsync(string path, CancellationToken cancellationToken)
    {
        // A prefix item arrives as a full path with a trailing slash, e.g. "shots/a/" under path
        // "shots"; trimming gives "shots/a" and GetFileName returns "a".
        return GetDirectoryItems(path, cancellationToken)
            .Where(i => i.IsPrefix)
            .Select(i => Path.GetFileName(i.Prefix.Trim('/')));
    }

    public IAsyncEnumerable<string> GetFilesAsync(string path, CancellationToken cancellationToken)
    {
        return GetDirectoryItems(path, cancellationToken)
            .Where(i => i.IsBlob)
            .Select(i => Path.GetFileName(i.Blob.Name.Trim('/')));
    }

    private IAsyncEnumerable<BlobHierarchyItem> GetDirectoryItems(string path, CancellationToken cancellationToken)
    {
        return BlobContainerClient.GetBlobsByHierarchyAsync(new GetBlobsByHierarchyOptions
        {
            Prefix = AsPrefix(path),
            Delimiter = "/"
        }, cancellationToken);
    }

    /// <summary>
    /// Normalises a path to exactly one trailing slash with no leading one, e.g. "/shots/a/"
    /// becomes "shots/a/", so "shots/a" does not also match "shots/ab".
    /// </summary>
    private static string AsPrefix(string path)
    {
        return $"{path.Trim('/')}/";
    }
}
