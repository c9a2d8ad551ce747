/*
 * Walks a device's store day by day and deletes each screenshot whose sequence number is listed in
 * the request or is at most the request's upper sequence bound. It then logs how many deletions
 * the storage provider reported as done. The provider does all listing and deleting; the handler
 * only filters by folder name and parsed file name.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Deletes the screenshots a <see cref="DeleteScreenshotsRequest"/> names from the screenshot store.
/// </summary>
public class DeleteScreenshotsRequestHandler(IScreenshotStorageProvider storageProvider, ILogger<DeleteScreenshotsRequestHandler> logger)
    : IRequestHandler<DeleteScreenshotsRequest, Unit>
{
    public async Task<Unit> Handle(DeleteScreenshotsRequest request, CancellationToken cancellationToken)
    {
        // A null list counts as empty, so only the upper bound applies; the set keeps each lookup
        // constant time.
        var sequences = (request.Sequences ?? []).ToHashSet();
        var deleted = 0;
        foreach (var day in await storageProvider.GetCaptureLevelDirectoriesAsync(request.UserId, request.StorageId, cancellationToken).ConfigureAwait(false))
        {
            // Day folders not named yyyy-MM-dd are skipped along with whatever they hold.
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                continue;
            }

            foreach (var file in await storageProvider.GetScreenshotLevelFilesAsync(request.UserId, request.StorageId, date, cancellationToken).ConfigureAwait(false))
            {
                // With ToSequence 10 and Sequences {15}, files 1 to 10 and 15 are deleted while 11
                // to 14 stay. A file name that does not parse is kept, and the delete only runs
                // once both tests pass.
                if (ScreenshotCaptureFile.Parse(request.UserId, request.StorageId, file.Path) is { } screenshot
                    && (sequences.Contains(screenshot.Sequence) || screenshot.Sequence <= request.ToSequence)
                    && await storageProvider.DeleteScreenshotAsync(file.Path, cancellationToken).ConfigureAwait(false) != null)
                {
                    // Only deletions that return a non-null result are counted.
                    deleted++;
                }
            }
        }

        logger.LogInformation("Deleted {Count} screenshots of user {UserId}, store {StorageId} ({Reason}).", deleted, request.UserId, request.StorageId, request.Reason);
        return Unit.Value;
    }
}
