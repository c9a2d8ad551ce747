using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container;

/// <summary>
/// Lists a virtual directory of a blob container ('/'-separated blob names, given without the trailing '/'):
/// the blobs directly in it, or its subdirectories.
/// </summary>
public static class BlobContainerListingExtensions
{
    public static IAsyncEnumerable<BlobItem> ListBlobsAsync(this BlobContainerClient container, string directory, CancellationToken cancellationToken) =>
        ListAsync(container, directory, cancellationToken).Where(i => i.IsBlob).Select(i => i.Blob);

    public static IAsyncEnumerable<BlobHierarchyItem> ListSubDirectoriesAsync(this BlobContainerClient container, string directory, CancellationToken cancellationToken) =>
        ListAsync(container, directory, cancellationToken).Where(i => i.IsPrefix);

    private static IAsyncEnumerable<BlobHierarchyItem> ListAsync(BlobContainerClient container, string directory, CancellationToken cancellationToken) =>
        container.GetBlobsByHierarchyAsync(new GetBlobsByHierarchyOptions
        {
            Prefix = directory.Length == 0 ? null : directory + AzureBlobScreenshotDirectoryMapper.VirtualPathSeparator,
            Delimiter = AzureBlobScreenshotDirectoryMapper.VirtualPathSeparator
        }, cancellationToken);
}
