using Azure.Storage.Blobs;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container;

/// <summary>
/// The blob container the screenshots are kept in, as the settings name it; created where missing on initialization.
/// </summary>
public class ScreenshotCloudBlobContainer(GlobalAppSettings appSettings)
{
    private BlobContainerClient? _blobContainer;

    public BlobContainerClient BlobContainer =>
        _blobContainer ?? throw new InvalidOperationException($"{nameof(ScreenshotCloudBlobContainer)} is not initialized.");

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var container = appSettings.GetSnapshot().CreateBlobContainerClient();
        await container.InitializeContainerAsync(cancellationToken).ConfigureAwait(false);
        _blobContainer = container;
    }
}
