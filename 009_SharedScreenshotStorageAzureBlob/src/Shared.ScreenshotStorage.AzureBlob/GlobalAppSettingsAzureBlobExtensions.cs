/*
 * Builds the screenshot container client from the app settings snapshot.
 */
using Azure.Storage.Blobs;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots;

namespace Shared.ScreenshotStorage.AzureBlob;

public static class GlobalAppSettingsAzureBlobExtensions
{
    public static BlobContainerClient CreateBlobContainerClient(this IGlobalAppSettingsSnapshot snapshot)
    {
        var connectionString = snapshot.GetScreenshotStorageConnectionString();
        // Fails fast when the connection string is missing, before any client is created.
        if (connectionString is null)
            throw new InvalidOperationException("Connection string is not initialized.");

        var containerName = snapshot.GetScreenshotStorageContainerName() ?? throw new InvalidOperationException("Container name is not initialized.");
        // No request is sent here; the client only addresses the container, and its existence is
        // checked later by CreateIfNotExistsAsync.
        return new BlobServiceClient(connectionString)
            .GetBlobContainerClient(containerName);
    }
}
