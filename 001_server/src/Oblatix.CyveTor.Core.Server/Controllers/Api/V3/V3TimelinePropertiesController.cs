/*
 * Applies a batch of property set and delete actions to one timeline. The request is validated and
 * folded into a TimelinePropertyUpdates value before any lock is taken, so malformed input is
 * rejected without waiting on the lock. Under the lock the timeline is re-read, its timestamp is
 * compared with the client's, and ownership is checked. Only then are the updates applied, and the
 * resulting timeline is returned as a V3TimelineResource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}/properties")]
[Authorize]
public class V3TimelinePropertiesController : Controller
{
    private readonly TimelineControllerHelper _timelineControllerHelper;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ITimelineAuthorizationReader _timelineAuthorizationReader;

    public V3TimelinePropertiesController(
        TimelineControllerHelper timelineControllerHelper,
        ITimelineService timelineService,
        TimelineLockService timelineLockService,
        IUris uris,
        IUserAccessor userAccessor,
        ServerTagTimelineService serverTagTimelineService,
        ITimelineAuthorizationReader timelineAuthorizationReader)
    {
        _timelineControllerHelper = timelineControllerHelper;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
        _uris = uris;
        _userAccessor = userAccessor;
        _serverTagTimelineService = serverTagTimelineService;
        _timelineAuthorizationReader = timelineAuthorizationReader;
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<V3TimelineResource> Post(
        string timelineKey,
        [FromBody] V3TimelinePropertiesPostRequestResource propertyUpdatesResource)
    {
        // The timestamp is required because it drives the optimistic concurrency check performed
        // later under the lock.
        if (string.IsNullOrEmpty(propertyUpdatesResource.Timestamp))
        {
            throw new ValidationException("No timestamp provided.");
        }

        // An empty property list is rejected instead of being treated as a no-op update.
        if (!propertyUpdatesResource.Properties.Any())
        {
            throw new ValidationException("No property updates provided.");
        }

        // Set and Delete results are assigned back on every step, so the final value holds every
        // action in request order.
        TimelinePropertyUpdates propertyUpdates = TimelinePropertyUpdates.Empty;
        
        foreach (var property in propertyUpdatesResource.Properties)
        {
            // Actions are matched case-insensitively. A missing action means set, and "Delete" or
            // "DELETE" means delete. Anything else, such as "rename", throws and aborts the whole
            // request before the lock is taken.
            switch (property.Action?.ToLowerInvariant())
            {
                case null:
                    propertyUpdates = propertyUpdates
                        .Set(property.Name, property.Value, property.ValueHash, true);
                    break;
                    
                case "delete":
                    propertyUpdates = propertyUpdates.Delete(property.Name);
                    break;
                    
                default:
                    throw new ValidationException(
                        $"Invalid property update action '{property.Action}'");
            }
        }

        using SingleTimelineLock timelineLock = await _timelineLockService
            .LockAndGetTimelineForUpdateAsync(
                timelineKey,
                TimeSpan.FromSeconds(10),
                CancellationToken.None);

        // Re-read with Update access after the lock is held. The checks below use this copy, while
        // the update itself is applied to the timeline held by the lock.
        var getResult = await _timelineControllerHelper.GetTimelineAsync(
            timelineKey,
            TimelineAccessType.Update,
            IncludeTimelineSourceType.All,
            CancellationToken.None);

        // A mismatch means the timeline changed since the client read it, reported with the
        // InvalidTimestamp concurrency code.
        if (!RandomSequence.Parse(propertyUpdatesResource.Timestamp)
                .Equals(getResult.Timeline.Timestamp))
        {
            throw new ConcurrencyValidationException(
                "Timeline timestamp different than provided timestamp.",
                TimelineConcurrencyErrorCodes.InvalidTimestamp);
        }
        
        // The ownership check follows the timestamp check, so a stale timestamp is reported before
        // a non-owner is rejected.
        if (getResult.Timeline.OwnerId != _userAccessor.User.UserId)
        {
            throw new SecurityException("User is not timeline owner.");
        }
        
        // Applies the folded updates to the timeline instance returned with the lock, not to
        // getResult.Timeline.
        Timeline timeline = await _timelineService.SetPropertyUpdatesAsync(
            timelineLock.Timeline, 
            propertyUpdates,
            CancellationToken.None);

        // Both flags are evaluated on the timeline returned by SetPropertyUpdatesAsync.
        bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
        bool hasModificationAccess = await 
            _timelineAuthorizationReader.HasAccessToTimelineAsync(
                timeline,
                TimelineAccessType.Modification,
                CancellationToken.None);
        
        // The environment comes from the read made before the update, and the update state is
        // reported as false.
        return V3TimelineResource.Create(
            _uris,
            _userAccessor,
            getResult.Owner,
            timeline,
            getResult.TimelineEnvironment,
            TimelineUpdateState.Get(false),
            V3TimelinePropertyResource.CreateDefault,
            null,
            isServerTagTimeline,
            hasModificationAccess);
    }
}
