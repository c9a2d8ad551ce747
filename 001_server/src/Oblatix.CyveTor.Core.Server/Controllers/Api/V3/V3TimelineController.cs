/*
 * Reads or deletes a single timeline by key. Get loads the timeline with all source types and
 * computes whether it is a server-tag timeline and whether the user has modification access. It
 * then builds the resource, choosing a property factory from includeAllPropertyValues. Delete
 * hands the key to the helper with no cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}")]
[Authorize]
public class V3TimelineController : Controller
{
    private readonly TimelineControllerHelper _timelineControllerHelper;
    private readonly IUris _uris;
    private readonly IUserAccessor _userAccessor;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ITimelineAuthorizationReader _timelineAuthorizationReader;

    public V3TimelineController(
        TimelineControllerHelper timelineControllerHelper,
        IUris uris,
        IUserAccessor userAccessor,
        ServerTagTimelineService serverTagTimelineService,
        ITimelineAuthorizationReader timelineAuthorizationReader)
    {
        _timelineControllerHelper = timelineControllerHelper;
        _uris = uris;
        _userAccessor = userAccessor;
        _serverTagTimelineService = serverTagTimelineService;
        _timelineAuthorizationReader = timelineAuthorizationReader;
    }

    /// <summary>
    /// Returns object so the resource from V3TimelineResource.Create is sent as is; no change list
    /// is included.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<object> Get(
        string timelineKey,
        bool includeAllPropertyValues,
        string? knownPropertyValueHashes,
        CancellationToken cancellationToken)
    {
        var result = await _timelineControllerHelper
            .GetTimelineAsync(
                timelineKey,
                TimelineAccessType.Normal,
                IncludeTimelineSourceType.All,
                cancellationToken);

        bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);
        bool hasTimelineModificationAccess = await
            _timelineAuthorizationReader.HasAccessToTimelineAsync(
                result.Timeline,
                TimelineAccessType.Modification,
                cancellationToken);

        // With includeAllPropertyValues the comma-separated hashes are split, for example "h1,h2"
        // becomes ["h1","h2"], and passed to the all-values factory. A null string stays null, and
        // without the flag the default factory is used.
        return V3TimelineResource.Create(
            _uris,
            _userAccessor,
            result.Owner,
            result.Timeline,
            result.TimelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            includeAllPropertyValues ?
                V3TimelinePropertyResource.CreateWithAllPropertyValues(
                    knownPropertyValueHashes?.Split(',')) :
                V3TimelinePropertyResource.CreateDefault,
            null,
            isServerTagTimeline,
            hasTimelineModificationAccess);
    }
    
    /// <summary>
    /// Uses CancellationToken.None, so a client abort cannot cancel a delete already in progress;
    /// nothing is returned in the body.
    /// </summary>
    [HttpDelete]
    [ApiVersion(3)]
    public async Task Delete(string timelineKey)
    {
        await _timelineControllerHelper.DeleteTimelineAsync(
            timelineKey,
            CancellationToken.None);
    }
}
