/*
 * Copies automatic tags into a user's server tag timeline for a date range. It first makes sure
 * that timeline exists, creating it if needed. The rest of the work is handed to the shared
 * transfer service, along with the timeline, a created-by stamp, the tag mode and the optional
 * timeline key.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging;

public class ServerTransferAutoTagsToTagsService
{
    private readonly TransferAutoTagsToTagsService _transferAutoTagsToTagsService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly IUserAccessor _userAccessor;

    public ServerTransferAutoTagsToTagsService(
        TransferAutoTagsToTagsService transferAutoTagsToTagsService,
        ServerTagTimelineService serverTagTimelineService,
        IUserAccessor userAccessor)
    {
        _transferAutoTagsToTagsService = transferAutoTagsToTagsService;
        _serverTagTimelineService = serverTagTimelineService;
        _userAccessor = userAccessor;
    }

    public async Task<TransferAutoTagsToTagsResultCode> TransferAutoTagsToTagsAsync(
        DateOnly from,
        DateOnly to,
        ServerUser user,
        TagMode tagMode,
        string? timelineKey,
        CancellationToken cancellationToken)
    {
        // A null result means the user id is unknown to the user database, which is turned into a
        // NotFoundException before any transfer starts.
        var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false) ??
                   throw new NotFoundException($"Tag timeline not found for user {user.UserId}.");
        return await _transferAutoTagsToTagsService.TransferAutoTagsToTagsAsync(
                from,
                to,
                tagTimeline,
                user.UserId,
                CreatedByStamp.FormatForEdit(_userAccessor, tagTimeline),
                tagMode,
                timelineKey,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
