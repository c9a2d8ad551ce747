using System.Globalization;
using Oblatix.CyveTor.Shared.Screenshots.Storage;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Looks after the screenshot store: deletes a user's screenshots, every device's folder of the user and the
/// records of their devices' stores.
/// </summary>
public class ScreenshotsDiagnosticsService(IScreenshotStorageProvider storageProvider, ScreenshotsDatabase screenshotsDatabase)
{
    public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        if (!int.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            throw new ArgumentException($"Invalid user id '{userId}'.", nameof(userId));
        }

        foreach (var storageId in await storageProvider.GetDeviceLevelDirectoriesAsync(id, cancellationToken).ConfigureAwait(false))
        {
            await storageProvider.DeleteDeviceLevelDirectoryAsync(id, storageId, cancellationToken).ConfigureAwait(false);
        }

        foreach (var document in await screenshotsDatabase.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            await screenshotsDatabase.DeleteAsync(userId, document.EnvironmentId, cancellationToken).ConfigureAwait(false);
        }
    }
}
