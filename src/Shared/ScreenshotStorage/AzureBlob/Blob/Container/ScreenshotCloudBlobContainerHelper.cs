using Azure.Storage.Blobs;

namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container;

/// <summary>
/// Makes the client of a screenshot blob container of a storage account.
/// </summary>
public static class ScreenshotCloudBlobContainerHelper
{
    public static BlobContainerClient BuildScreenshotCloudBlobContainer(string connectionString, string containerName) =>
        new BlobServiceClient(connectionString).GetBlobContainerClient(containerName);
}
