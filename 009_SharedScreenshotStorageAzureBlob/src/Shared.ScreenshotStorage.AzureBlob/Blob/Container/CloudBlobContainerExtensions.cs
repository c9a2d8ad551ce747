/*
 * Gives BlobContainerClient an extension that creates the container when it does not already
 * exist.
 */
using Azure.Storage.Blobs;

namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container;

public static class CloudBlobContainerExtensions
{
    public static Task InitializeContainerAsync(this BlobContainerClient container, CancellationToken cancellationToken)
    {
        return container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
    }
}
