/*
 * Serves the signed-in user's screenshots of one device. It finds the device's store record, lists
 * day folders and files from storage, parses each file name into a capture file and filters by
 * time and sequence. GetScreenshots turns the files into list diffs with URLs and an incremental
 * timestamp. GetImageStream rebuilds the file's path from the parsed capture and opens it. A
 * device without a record gives an empty or null result, or a NotFoundException for an image.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.ListUpdateState;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Lists and serves the current user's screenshots of a device. A listing's timestamp is the highest sequence number
/// listed, so that a client asks only for screenshots uploaded since. Thumbnails, where offered, are the images
/// themselves, which clients scale down.
/// </summary>
public class ScreenshotsUiService(
    ScreenshotsDatabase screenshotsDatabase,
    IScreenshotStorageProvider storageProvider,
    ScreenshotDirectoryBuilder directoryBuilder,
    IUserAccessor userAccessor,
    IUris uris,
    GlobalAppSettings appSettings)
{
    public async Task<ScreenshotsUiResult> GetScreenshots(DateTimeOffset? fromTime, DateTimeOffset? toTime, string environmentId, string? updatedAfterTimestamp,
        CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        // Records are keyed by the user id's invariant string. A device with no record returns a
        // null listing rather than an empty one.
        var document = await screenshotsDatabase.GetAsync(userId.ToString(CultureInfo.InvariantCulture), environmentId, cancellationToken).ConfigureAwait(false);
        if (document == null)
        {
            return new ScreenshotsUiResult(environmentId, null);
        }

        // A missing or unparseable timestamp becomes -1, so every file with sequence 0 or above is
        // listed.
        var after = long.TryParse(updatedAfterTimestamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence) ? sequence : -1;
        var files = (await GetCaptureFilesAsync(userId, document, fromTime, toTime, cancellationToken).ConfigureAwait(false))
            .Select(f => f.File)
            .Where(f => f.Sequence > after)
            .ToArray();
        // The setting is read on each call; when thumbnails are on, the thumbnail URL is the image
        // URL itself.
        var withThumbnails = appSettings.GetSnapshot().GetScreenshotsSettings().GenerateThumbnails;
        var diffs = files.Select(f =>
        {
            var url = uris.Screenshot(environmentId, f.FileName);
            return new ScreenshotListUpdateDiff(new ScreenshotKey(f.Time, f.Sequence, f.Width, f.Height, f.IsApplicationChange), url, withThumbnails ? url : null);
        }).ToArray();
        // Appending the previous value keeps the timestamp from going back when nothing new is
        // listed. After 12 with files 13 and 15 gives 15, after 12 with no files gives 12, and no
        // timestamp with no files gives -1.
        var timestamp = files.Select(f => f.Sequence).Append(after).Max();
        return new ScreenshotsUiResult(environmentId, (timestamp.ToString(CultureInfo.InvariantCulture), diffs));
    }

    /// <summary>
    /// The current user's screenshots of the device taken from one time to another (either open), in time order, with
    /// their file sizes.
    /// </summary>
    public async Task<(ScreenshotCaptureFile File, long Size)[]> GetCaptureFilesAsync(string environmentId, DateTimeOffset? fromTime, DateTimeOffset? toTime,
        CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var document = await screenshotsDatabase.GetAsync(userId.ToString(CultureInfo.InvariantCulture), environmentId, cancellationToken).ConfigureAwait(false);
        return document == null ? [] : await GetCaptureFilesAsync(userId, document, fromTime, toTime, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The screenshots of the day (UTC) of <paramref name="currentTime"/>, with their thumbnails.
    /// </summary>
    public Task<ScreenshotsUiResult> GenerateThumbnail(string environmentId, DateTimeOffset currentTime, CancellationToken cancellationToken)
    {
        // Midnight of currentTime's UTC date, so the window covers that whole UTC day, from 00:00
        // inclusive to the next 00:00 exclusive.
        var day = new DateTimeOffset(currentTime.UtcDateTime.Date, TimeSpan.Zero);
        return GetScreenshots(day, day.AddDays(1), environmentId, null, cancellationToken);
    }

    private async Task<(ScreenshotCaptureFile File, long Size)[]> GetCaptureFilesAsync(int userId, ScreenshotDocument document, DateTimeOffset? fromTime,
        DateTimeOffset? toTime, CancellationToken cancellationToken)
    {
        var files = new List<(ScreenshotCaptureFile File, long Size)>();
        foreach (var day in await storageProvider.GetCaptureLevelDirectoriesAsync(userId, document.StorageId, cancellationToken).ConfigureAwait(false))
        {
            // Day folders are compared by UTC date before their files are listed, which skips days
            // outside the window, and the exact bounds are checked per file below. A toTime at
            // exactly midnight still lists that day's folder, but its files fail the exclusive
            // test.
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || (fromTime != null && date < fromTime.Value.UtcDateTime.Date) || (toTime != null && date > toTime.Value.UtcDateTime.Date))
            {
                continue;
            }

            foreach (var stored in await storageProvider.GetScreenshotLevelFilesAsync(userId, document.StorageId, date, cancellationToken).ConfigureAwait(false))
            {
                // fromTime is inclusive and toTime exclusive; files whose names do not parse are
                // dropped.
                if (ScreenshotCaptureFile.Parse(userId, document.StorageId, stored.Path) is { } file
                    && (fromTime == null || file.Time >= fromTime) && (toTime == null || file.Time < toTime))
                {
                    files.Add((file, stored.Size));
                }
            }
        }

        // Sorting by capture time gives callers time order whatever order storage lists in.
        return files.OrderBy(f => f.File.Time).ToArray();
    }

    public async Task<ScreenshotImage> GetImageStream(string environmentId, string fileName, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var document = await screenshotsDatabase.GetAsync(userId.ToString(CultureInfo.InvariantCulture), environmentId, cancellationToken).ConfigureAwait(false);
        // The name must have no directory part and must parse as a capture of this user's store;
        // otherwise the result is not found.
        var captureFile = document == null || fileName != Path.GetFileName(fileName) ? null : ScreenshotCaptureFile.Parse(userId, document.StorageId, fileName);
        if (captureFile == null)
        {
            throw new NotFoundException($"Screenshot '{fileName}' not found.");
        }

        // The day folder comes from the UTC date parsed from the file name, matching where
        // listings find the file.
        var path = Path.Combine(directoryBuilder.BuildCaptureLevelDirectory(userId, captureFile.StorageId, captureFile.Time.UtcDateTime.Date).Path, fileName);
        try
        {
            var stream = await storageProvider.OpenDownloadScreenshotStreamAsync(path, cancellationToken).ConfigureAwait(false);
            var extension = captureFile.Extension.TrimStart('.').ToLowerInvariant();
            // The extension becomes a lower-case image subtype, with jpg given as jpeg, so "A.JPG"
            // yields "jpeg".
            return new ScreenshotImage(stream, extension == "jpg" ? "jpeg" : extension);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder gives the same not-found error as an unknown name.
            throw new NotFoundException($"Screenshot '{fileName}' not found.");
        }
    }
}
