using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Looks after the screenshot files, kept in a folder per user (named by the user id) under the folder Screenshots
/// of the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        if (!int.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            throw new ArgumentException($"Invalid user id '{userId}'.", nameof(userId));
        }

        var directory = Path.Combine(appSettings.GetSnapshot().DataDir(), "Screenshots", userId);
        return Task.Run(() =>
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }, cancellationToken);
    }
}
