/*
 * Merges a timeline into its owner's server tag timeline and then deletes the source timeline. The
 * caller needs manage-own-data permission. The source is looked up by key and its owner's server
 * tag timeline is fetched. The merge is refused when either is missing or both are the same
 * timeline. Each timeline is locked for update in its own block, passing ten seconds to each lock
 * request, so the target is unlocked before the source is locked.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;

    private readonly ITagTimelineReader _tagTimelineReader;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService
    (
        ITimelineService timelineService, ITagTimelineReader tagTimelineReader,
        TagImportService tagImportService, TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor
    )
    {
        _timelineService = timelineService;
        _tagTimelineReader = tagTimelineReader;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync
    (
        string sourceTimelineKey, CancellationToken cancellationToken
    )
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageOwnData);

        var sourceTimeline = await _timelineService
            .GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);

        if (sourceTimeline is null)
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        // The target is found through the source's owner, not through the caller, with user
        // access.
        var serverTagTimeline = await _tagTimelineReader
            .GetTagTimelineAsync(sourceTimeline.OwnerId, TimelineAccessType.User, cancellationToken)
            .ConfigureAwait(false);

        if (serverTagTimeline is null)
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

        // Without this check the import would read and write one timeline and then delete it.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException("Cannot merge same timeline!");

        using (await _timelineLockService
            .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            // The import runs before the delete, so the tags are copied before the source is
            // removed; if the import throws, the delete is never reached and the source stays.
            await _tagImportService.ImportFromTimelineAsync
            (
                serverTagTimeline, sourceTimeline, TagMode.Overwrite,
                cancellationToken
            ).ConfigureAwait(false);
        };
        
        using (await _timelineLockService
            .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
