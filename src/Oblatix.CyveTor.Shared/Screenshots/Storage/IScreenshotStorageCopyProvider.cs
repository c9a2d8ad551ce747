namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Copies a device's screenshots within a storage: a location names a device's screenshots in the store.
/// </summary>
public interface IScreenshotStorageCopyProvider
{
    string GetLocation(int? userId, string storageId);

    /// <summary>
    /// Copies the screenshots at the source location that the target location does not have yet.
    /// </summary>
    Task CopyAllAsync(string sourceLocation, string targetLocation, CancellationToken cancellationToken);
}
