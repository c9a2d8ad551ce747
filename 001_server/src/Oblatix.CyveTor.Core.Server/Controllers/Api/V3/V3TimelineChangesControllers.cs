/*
 * Serves a timeline's change log over HTTP. GET returns public changes after an optional change
 * ID, at most 1000 per call, wrapped in a full timeline resource. POST takes the timeline's update
 * lock and reloads the timeline. It then checks, in order, connection state, expected last change
 * ID, ownership, schema type and expected environment, and only then appends the submitted
 * changes. Most failed checks become 409 responses, except ownership, which throws. Both actions
 * build their response with V3TimelineResource.Create, using server-tag and modification-access
 * flags computed on each request.
 */
using System;
using System.Data;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.DeviceConnection;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}/changes")]
[Authorize]
public class V3TimelineChangesControllers : Controller
{
    private readonly TimelineControllerHelper _timelineControllerHelper;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    /// <summary>
    /// Only Post uses this, to load the environment record when the client's environment differs
    /// from the one already loaded with the timeline.
    /// </summary>
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    /// <summary>
    /// Read only in Post, to compare the server-configured environment ID with the timeline's
    /// environment ID.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ITimelineAuthorizationReader _timelineAuthorizationReader;

    public V3TimelineChangesControllers(
        TimelineControllerHelper timelineControllerHelper,
        ITimelineService timelineService,
        TimelineLockService timelineLockService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IUris uris,
        IUserAccessor userAccessor,
        GlobalAppSettings globalAppSettings,
        ServerTagTimelineService serverTagTimelineService,
        ITimelineAuthorizationReader timelineAuthorizationReader)
    {
        _timelineControllerHelper = timelineControllerHelper;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _uris = uris;
        _userAccessor = userAccessor;
        _globalAppSettings = globalAppSettings;
        _serverTagTimelineService = serverTagTimelineService;
        _timelineAuthorizationReader = timelineAuthorizationReader;
    }

    /// <summary>
    /// Returns the timeline together with the slice of its public changes that follow
    /// afterChangeId. This is the only action in this controller whose resource carries a change
    /// list.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<IActionResult> Get(
        string timelineKey,
        string afterChangeId,
        int? maxChangeCount,
        CancellationToken cancellationToken)
    {
        // Assigned only inside the try block; every catch branch returns or throws, so it is
        // definitely assigned afterwards.
        TimelineChanges changes;

        try
        {
            // A null afterChangeId is passed through as null rather than parsed. The count is
            // capped: null becomes 1000, 5000 becomes 1000, and 20 stays 20.
            changes = await _timelineService
                .GetNewPublicChangesAsync(
                    timelineKey,
                    afterChangeId == null ? null : RandomSequence.Parse(afterChangeId),
                    Math.Min(1000, maxChangeCount ?? 1000),
                    cancellationToken);
        }
        catch (DBConcurrencyException ex)
        {
            // A concurrency conflict from the change query becomes a 409 carrying the exception
            // message.
            return StatusCode(409, ex.Message);
        }
        catch (TimelineNotFoundException)
        {
            // Converted so the caller gets the not-found handling used for NotFoundException
            // instead of the service exception.
            throw new NotFoundException("Timeline does not exist.");
        }

        // Loads the timeline object returned by the change query, not the key, so the resource
        // describes the same timeline the changes came from.
        var result = await _timelineControllerHelper
            .GetTimelineAsync(
                changes.Timeline,
                TimelineAccessType.Normal,
                IncludeTimelineSourceType.WithPublicChangeLog,
                cancellationToken);

        bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);
        bool hasTimelineModificationAccess = await
            _timelineAuthorizationReader.HasAccessToTimelineAsync(
                result.Timeline,
                TimelineAccessType.Modification,
                cancellationToken);

        // Passes changes.Changes so the change slice is embedded in the returned resource.
        return new ObjectResult(V3TimelineResource.Create(
            _uris,
            _userAccessor,
            result.Owner,
            result.Timeline,
            result.TimelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            V3TimelinePropertyResource.CreateDefault,
            changes.Changes,
            isServerTagTimeline,
            hasTimelineModificationAccess));
    }

    /// <summary>
    /// Appends a batch of changes under the timeline's update lock and returns the updated timeline
    /// without a change list.
    /// </summary>
    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post(
        string timelineKey,
        [FromBody] V3ChangesPostRequestResource changes)
    {
        // Declared outside the try block so a lock timeout can be turned into a response before
        // the using declaration takes ownership of the lock.
        IDisposable acquiredLock;

        try
        {
            // Waits at most 3 seconds for the lock, passing CancellationToken.None so a client
            // disconnect cannot abandon the wait midway.
            acquiredLock = await _timelineLockService
                .LockTimelineForUpdateAsync(
                    timelineKey,
                    TimeSpan.FromSeconds(3),
                    CancellationToken.None);
        }
        catch (TimeoutException)
        {
            ApplicationLog.WriteError(
                $"Timeline update lock timeout for timeline '{timelineKey}'.");
            // A lock timeout means another update holds the timeline, so it is logged and reported
            // as a 409 rather than retried.
            return StatusCode(409, "Changes for timeline are already being processed.");
        }

        using IDisposable timelineLock = acquiredLock;

        // Re-reads the timeline with Update access while the lock is held, so the checks below see
        // state no other locked update can change until the lock is released.
        var getResult = await _timelineControllerHelper
            .GetTimelineAsync(
                timelineKey,
                TimelineAccessType.Update,
                IncludeTimelineSourceType.WithPublicChangeLog,
                CancellationToken.None);

        if (getResult.Timeline.GetConnectionState() == TimelineConnectionStates.Disconnected)
        {
            ApplicationLog.WriteInfo(
                $"Cannot add changes to disconnected timeline '{timelineKey}'.");
            return StatusCode(409, "Timeline is disconnected.");
        }

        // Optimistic concurrency check: the client's ExpectedLastChangeId must equal the stored
        // last change ID. object.Equals also treats two null IDs as equal.
        if (!object.Equals(getResult.Timeline.GetLastChangeId(), RandomSequence.Parse(changes.ExpectedLastChangeId)))
        {
            ApplicationLog.WriteInfo(
                $"Invalid expected last change ID for timeline '{timelineKey}'. " +
                $"Expected '{changes.ExpectedLastChangeId}', but was " +
                $"'{getResult.Timeline.GetLastChangeId()?.Format()}'.");
            return StatusCode(409, "Invalid expected last change ID.");
        }

        // Unlike the other checks, this throws SecurityException instead of returning a 409.
        if (getResult.Timeline.OwnerId != _userAccessor.User.UserId)
        {
            throw new SecurityException("User is not timeline owner.");
        }

        // A missing schema, or one whose CreateSchema returns null, gives null on the left side
        // and is compared as such.
        if (!object.Equals(changes.Schema?.CreateSchema()?.Type, getResult.Timeline.Schema.Type))
        {
            return StatusCode(409, "Unsupported schema.");
        }

        // The environment check runs only when the client supplies a non-empty expected
        // environment ID.
        if (!string.IsNullOrEmpty(changes.ExpectedEnvironmentId) &&
            changes.ExpectedEnvironmentId != getResult.Timeline.EnvironmentId)
        {
            return StatusCode(409, "Invalid expected environment ID.");
        }

        SystemEnvironment clientEnvironment = HttpContext.GetClientEnvironment();
        // True when the client's environment is the timeline's environment, or when the
        // server-configured environment is not. With timeline environment A: client A gives true;
        // client B with configured A gives false; client B with configured C gives true.
        bool updateTimelineEnvironment =
            clientEnvironment.EnvironmentId == getResult.Timeline.EnvironmentId ||
            _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId() !=
            getResult.Timeline.EnvironmentId;

        Timeline timeline = await _timelineService
            .AddChangesAsync(
                getResult.Timeline,
                changes.Changes.Select(c => c.CreateChange()).ToArray(),
                null,
                clientEnvironment,
                updateTimelineEnvironment,
                CancellationToken.None);

        // Reuses the environment loaded with the timeline when it equals the client's environment.
        // Otherwise it fetches the record for the updated timeline's EnvironmentId, which
        // AddChangesAsync may have changed.
        TimelineEnvironment? newTimelineEnvironment =
            TimelineEnvironmentDatabase.EnvironmentsEqual(
                getResult.TimelineEnvironment?.Environment,
                clientEnvironment) ?
                getResult.TimelineEnvironment :
                await _timelineEnvironmentDatabase.GetAsync(
                    timeline.EnvironmentId,
                    CancellationToken.None);

        // Both flags are computed on the updated timeline, not on the copy loaded before the
        // changes were added.
        bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
        bool hasTimelineModificationAccess = await
            _timelineAuthorizationReader.HasAccessToTimelineAsync(
                timeline,
                TimelineAccessType.Modification,
                CancellationToken.None);

        // The update state is reported as false and no change list is attached, because the
        // response only confirms the new timeline state.
        return new ObjectResult(V3TimelineResource.Create(
            _uris,
            _userAccessor,
            getResult.Owner,
            timeline,
            newTimelineEnvironment,
            TimelineUpdateState.Get(false),
            V3TimelinePropertyResource.CreateDefault,
            null,
            isServerTagTimeline,
            hasTimelineModificationAccess));
    }
}
