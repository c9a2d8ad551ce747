/*
 * Answers an activities request in three steps. It loads the timeline with its public change log,
 * checks that the caller may see its activities, and then cuts the activities of the requested
 * span out of the change log's real-time index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.Segments;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The activities of a timeline between two times, with their tags (<c>GET api/timelines/{timelineKey}/activities</c>).
/// </summary>
[Route("api/timelines/{timelineKey}/activities")]
[Authorize]
public class V3TimelineActivitiesController(
    TimelineControllerHelper timelineControllerHelper,
    IRealTimeChangeLogIndexProvider indexProvider,
    IUris uris,
    IUserAccessor userAccessor) : Controller
{
    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3TimelineActivitiesResource> Get(string timelineKey, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
    {
        var result = await timelineControllerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Normal, IncludeTimelineSourceType.WithPublicChangeLog,
            cancellationToken).ConfigureAwait(false);
        // A caller without that right gets the same not-found answer as for a missing timeline, so
        // the response does not show whether the timeline exists.
        if (!result.Timeline.CanGetActivitiesFromTimelineWithViewAccess(userAccessor))
        {
            throw new NotFoundException("Timeline does not exist.");
        }

        var index = await indexProvider.GetIndexAsync(result.Timeline, cancellationToken).ConfigureAwait(false);
        // LastChangeId comes from the same index the activities were read from, so a client knows
        // which change the list reflects. fromTime and toTime are passed on as given, nulls
        // included.
        return new V3TimelineActivitiesResource
        {
            TimelineKey = timelineKey,
            LastChangeId = index.LastChangeId.Format(),
            Activities = new TimelineSegment(fromTime, toTime).GetActivities(index).Select(TimelineActivityModel.Create).ToArray(),
            Links = [V3Link.Create("self", uris.TimelineActivities(timelineKey)), V3Link.Create("timeline", uris.Timeline(timelineKey))],
        };
    }
}
