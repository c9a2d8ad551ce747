/*
 * Copies screenshot blobs from one container-and-prefix location to another and skips blobs the
 * target already holds with content. GetLocation builds the JSON location string for a
 * device-level directory. CopyAllAsync parses two such strings and opens container clients from
 * the connection string in the current settings snapshot. It reads the whole target listing into a
 * set of prefix-relative names before walking the source listing. Each missing blob is copied on
 * the server from the source blob's URI, and each copy is awaited before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Shared.ScreenshotStorage.AzureBlob.Blob.Container;
using GlobalAppSettings = Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings;

namespace Shared.ScreenshotStorage.AzureBlob;

public class AzureBlobScreenshotStorageCopyProvider : IScreenshotStorageCopyProvider
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ScreenshotDirectoryBuilder _directoryBuilder;
    private readonly AzureBlobScreenshotDirectoryMapper _directoryMapper;

    public AzureBlobScreenshotStorageCopyProvider(
        GlobalAppSettings appSettings, ScreenshotDirectoryBuilder directoryBuilder,
        AzureBlobScreenshotDirectoryMapper directoryMapper)
    {
        _appSettings = appSettings;
        _directoryBuilder = directoryBuilder;
        _directoryMapper = directoryMapper;
    }

    /// <summary>
    /// The prefix is the device-level directory path after the mapper has turned it into its blob
    /// form, and the container name comes from the current settings snapshot.
    /// </summary>
    public string GetLocation(int? userId, string storageId)
    {
        var capturesLocation = new AzureBlobScreenshotStorageCopyLocation(
            _appSettings.GetSnapshot().GetScreenshotStorageContainerName(),
            _directoryMapper.GetMappedVirtualPath(
                _directoryBuilder.BuildDeviceLevelDirectory(userId, storageId).Path));

        return AzureBlobScreenshotStorageCopyLocation.Format(capturesLocation);
    }

    public async Task CopyAllAsync(string sourceLocation, string targetLocation, CancellationToken cancellationToken)
    {
        var source = AzureBlobScreenshotStorageCopyLocation.Parse(sourceLocation);
        if (source == null) throw new ArgumentException("Invalid source type: " + sourceLocation?.GetType().Name);

        var target = AzureBlobScreenshotStorageCopyLocation.Parse(targetLocation);
        if (target == null) throw new ArgumentException("Invalid target type: " + targetLocation?.GetType().Name);

        var sourceContainer = CreateBlobContainer(source.ContainerName);
        // The source listing is lazy, so no request is made until the await foreach below.
        var sourceBlobItemEnumerable = GetAllBlobsAsync(sourceContainer, source.Prefix, cancellationToken);

        var targetContainer = CreateBlobContainer(target.ContainerName);

        // Only target blobs longer than zero bytes count as present, so an empty blob at the
        // target is copied again. Names lose the target prefix so they match source names that
        // lose the source prefix: with prefix "a/", blob "a/x.png" becomes "x.png".
        var targetBlobLookupTask = GetAllBlobsAsync(targetContainer, target.Prefix, cancellationToken)
            .Where(b => b.Properties.ContentLength > 0)
            .Select(b => b.Name.Substring(target.Prefix.Length))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The set gives a constant-time check for each source blob. It is complete before copying
        // starts, so blobs copied in this run are not added to it.
        var targetBlobs = (await targetBlobLookupTask).ToHashSet();

        await foreach (var blob in sourceBlobItemEnumerable.ConfigureAwait(false))
        {
            var sourceBlob = sourceContainer.GetBlobClient(blob.Name);
            var blobName = sourceBlob.Name.Substring(source.Prefix.Length);
            if (targetBlobs.Contains(blobName)) continue;

            // The target name is the target prefix plus the relative name, which keeps the
            // source's layout under the new prefix.
            var targetBlob = targetContainer.GetBlobClient(target.Prefix + blobName);

            var operation = await targetBlob.StartCopyFromUriAsync(sourceBlob.Uri, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Waiting here limits the work to one server-side copy at a time and makes sure it has
            // finished before its outcome is checked.
            await operation.WaitForCompletionAsync(cancellationToken).ConfigureAwait(false);

            // When the finished operation carries no value, the target blob's copy status is read
            // so the exception can report it.
            if (!operation.HasValue)
            {
                var props = await targetBlob.GetPropertiesAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                throw new InvalidOperationException($"Invalid copy status '{props.Value.CopyStatus}' for target blob '{targetBlob.Name}'");
            }
        }
    }

    /// <summary>
    /// Settings are read on each call, so a changed snapshot takes effect on the next copy. A
    /// missing connection string throws before any client is built.
    /// </summary>
    private BlobContainerClient CreateBlobContainer(string containerName)
    {
        var connectionString = _appSettings.GetSnapshot().GetScreenshotStorageConnectionString();
        if (connectionString == null)
            throw new ArgumentException("Connection string is required.");

        return ScreenshotCloudBlobContainerHelper.BuildScreenshotCloudBlobContainer(connectionString, containerName);
    }

    /// <summary>
    /// Yields only blob entries from the hierarchical listing under the prefix and drops any
    /// virtual-directory prefix entries. The token is marked for the enumerator so that
    /// WithCancellation also applies.
    /// </summary>
    private async IAsyncEnumerable<BlobItem> GetAllBlobsAsync(
        BlobContainerClient container, string prefix,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var blobItem in container.GetBlobsByHierarchyAsync(
                           new GetBlobsByHierarchyOptions { Prefix = prefix }, cancellationToken).ConfigureAwait(false))
            if (blobItem.IsBlob)
                yield return blobItem.Blob;
    }
}
