/*
 * Loads and deletes timelines for API controllers while enforcing visibility and access rules.
 * Loading by key fetches the timeline and checks its source type and the caller's access. It then
 * adds the timeline's environment, owner and lock state. Deletion checks visibility and read-write
 * access, then deletes under the timeline's update lock. Both key-based entry points log any
 * failure other than cancellation through ErrorHelper and rethrow it unchanged.
 */
using System.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Timelines.Segments;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class TimelineControllerHelper
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ErrorHelper _errorHelper;
    private readonly IUserDatabase _userDatabase;
    private readonly TimelineLockService _timelineLockService;
    private readonly ITimelineAuthorizationReader _timelineAuthorizationReader;

    public TimelineControllerHelper(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, ErrorHelper errorHelper,
        IUserDatabase userDatabase, TimelineLockService timelineLockService, ITimelineAuthorizationReader timelineAuthorizationReader)
    {
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _errorHelper = errorHelper;
        _userDatabase = userDatabase;
        _timelineLockService = timelineLockService;
        _timelineAuthorizationReader = timelineAuthorizationReader;
    }

    public async Task<GetTimelineResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        try
        {
            // A missing key becomes a NotFoundException, which the catch below logs like any other
            // failure.
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new NotFoundException("Timeline " + timelineKey + " not found");
            var result = await GetTimelineAsync(timeline, accessType, includeTimelineSourceType, cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
        {
            // Cancellation by this call's token is rethrown without logging. Every other exception
            // is logged with a timeline-specific message and rethrown with its original stack.
            var errorMessage = await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteError(errorMessage);
            throw;
        }
    }

    public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        var timelineEnvironment = await AssertTimelineAccessAsync(timeline, accessType, includeTimelineSourceType, cancellationToken).ConfigureAwait(false);

        // Single throws unless exactly one user matches the owner ID. The lock flag is a snapshot
        // and can change right after it is read.
        return new GetTimelineResult(timeline, timelineEnvironment,
            (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).Single(),
            _timelineLockService.IsTimelineLocked(timeline.TimelineKey));
    }

    private async Task<TimelineEnvironment?> AssertTimelineAccessAsync(Timeline timeline, TimelineAccessType accessType, IncludeTimelineSourceType includeTimelineSourceType, CancellationToken cancellationToken)
    {
        // A timeline whose source type is excluded reports the same not-found error as a missing
        // one, so callers cannot tell the two apart.
        if (timeline is null || !includeTimelineSourceType.Includes(timeline))
        {
            throw new NotFoundException("Timeline does not exist.");
        }

        // A timeline without an environment ID gets a null environment and no database lookup.
        var timelineEnvironment = timeline.EnvironmentId is null
            ? null
            : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

        // The environment is loaded before the access check, so a denied caller still triggers
        // that lookup but receives only a SecurityException.
        var hasAccess = await _timelineAuthorizationReader.HasAccessToTimelineAsync(timeline, accessType, cancellationToken).ConfigureAwait(false);
        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        return timelineEnvironment;
    }

    public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            // An unknown key is not an error: nothing is deleted and the call returns normally.
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline != null)
            {
                // Private timelines and timelines without a public change log are reported as not
                // found rather than forbidden.
                if (timeline.IsTimelinePrivate() || timeline.PublicChangeLog is null)
                {
                    throw new NotFoundException("Timeline does not exist");
                }

                var hasAccess = await _timelineAuthorizationReader.HasAccessToTimelineAsync(timeline, TimelineAccessType.ReadWrite, cancellationToken).ConfigureAwait(false);
                if (!hasAccess)
                {
                    throw new SecurityException("Not allowed.");
                }

                // Waits up to 10 seconds for the update lock, so a delete cannot interleave with a
                // running update. The lock is released when the using block ends, even if the
                // deletion throws.
                using (await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                {
                    await _timelineService.DeleteTimelineAsync(timelineKey, "ApiRequest", null, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
        {
            var errorMessage = await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteError(errorMessage);
            throw;
        }
    }
}
