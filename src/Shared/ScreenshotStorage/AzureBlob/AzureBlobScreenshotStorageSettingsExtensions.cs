using Oblatix.CyveTor.Shared.AppSettings;

namespace Shared.ScreenshotStorage.AzureBlob;

/// <summary>
/// The Azure Blob Storage screenshot settings: the storage account's connection string and the blob container.
/// </summary>
public static class AzureBlobScreenshotStorageSettingsExtensions
{
    public static string? GetScreenshotStorageConnectionString(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("screenshots.azureBlob.connectionString");

    public static string? GetScreenshotStorageContainerName(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>("screenshots.azureBlob.containerName");
}
