/*
 * Reports and deletes screenshot storage per user by combining two sources: the folders the
 * storage provider lists and the store records in ScreenshotsDatabase. Storage is addressed by the
 * numeric user id and the database by its invariant string form, so Format and ParseUserId convert
 * between the two. Reports start from the folders, so a folder without a record still appears.
 * Deletes remove folders first and records after.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Looks after the screenshot store: tells what each device of the users has stored, and deletes a device's folder,
/// a user's screenshots or everybody's, with the records of the devices' stores.
/// </summary>
public class ScreenshotsDiagnosticsService(IScreenshotStorageProvider storageProvider, ScreenshotsDatabase screenshotsDatabase, IUserDatabase userDatabase)
{
    /// <summary>
    /// The store folders of the users (or of the one with <paramref name="userId"/>), with the names of their devices.
    /// </summary>
    public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnosticsAsync(int? userId, Func<string, string> getDeviceName,
        IReadOnlyDictionary<int, ServerUser> users, CancellationToken cancellationToken)
    {
        var result = new List<ScreenshotsDiagnosticsViewModel>();
        // With userId null every user in the given map is reported; otherwise only the matching
        // user, and an id not in the map gives an empty array.
        foreach (var user in users.Values.Where(u => userId == null || u.UserId == userId))
        {
            // Keyed by store id to match the folder names; ToDictionary throws if two records of
            // the user name the same store id.
            var documents = (await screenshotsDatabase.GetByUserAsync(Format(user.UserId), cancellationToken).ConfigureAwait(false))
                .ToDictionary(d => d.StorageId);
            foreach (var storageId in await storageProvider.GetDeviceLevelDirectoriesAsync(user.UserId, cancellationToken).ConfigureAwait(false))
            {
                var files = new List<ScreenshotPathWithSize>();
                foreach (var day in await storageProvider.GetCaptureLevelDirectoriesAsync(user.UserId, storageId, cancellationToken).ConfigureAwait(false))
                {
                    // Only yyyy-MM-dd day folders count toward the file count and total size.
                    if (DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        files.AddRange(await storageProvider.GetScreenshotLevelFilesAsync(user.UserId, storageId, date, cancellationToken).ConfigureAwait(false));
                    }
                }

                var document = documents.GetValueOrDefault(storageId);
                // A folder that no record names gets an empty device id and name and a null last
                // time; getDeviceName is only called for recorded devices.
                result.Add(new ScreenshotsDiagnosticsViewModel(user.UserId, user.DisplayName, document?.EnvironmentId ?? string.Empty,
                    document == null ? string.Empty : getDeviceName(document.EnvironmentId), storageId, files.Count, files.Sum(f => f.Size), document?.LastTime));
            }
        }

        return result.ToArray();
    }

    public async Task DeleteScreenshotsAsync(CancellationToken cancellationToken)
    {
        // Covers only the users the user database returns, each passed in the string form the
        // database uses.
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            await DeleteScreenshotsForUserAsync(Format(user.UserId), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes a device's store folder, and the record of the device's store where it names that folder.
    /// </summary>
    public async Task DeleteScreenshotFolderAsync(string userId, string environmentId, string storageId, CancellationToken cancellationToken)
    {
        // Throws ArgumentException before storage is touched when the id is not plain digits.
        var id = ParseUserId(userId);
        await storageProvider.DeleteDeviceLevelDirectoryAsync(id, storageId, cancellationToken).ConfigureAwait(false);
        // The record is dropped only while it still points at this folder; a device whose record
        // names another store id keeps it.
        if ((await screenshotsDatabase.GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false))?.StorageId == storageId)
        {
            await screenshotsDatabase.DeleteAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var id = ParseUserId(userId);
        foreach (var storageId in await storageProvider.GetDeviceLevelDirectoriesAsync(id, cancellationToken).ConfigureAwait(false))
        {
            await storageProvider.DeleteDeviceLevelDirectoryAsync(id, storageId, cancellationToken).ConfigureAwait(false);
        }

        // Records go after folders, and every record of the user is removed whatever store id it
        // names.
        foreach (var document in await screenshotsDatabase.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            await screenshotsDatabase.DeleteAsync(userId, document.EnvironmentId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// NumberStyles.None allows digits only: "42" parses, while " 42", "-1" and "+1" throw.
    /// </summary>
    private static int ParseUserId(string userId) =>
        int.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : throw new ArgumentException($"Invalid user id '{userId}'.", nameof(userId));

    private static string Format(int userId) => userId.ToString(CultureInfo.InvariantCulture);
}
