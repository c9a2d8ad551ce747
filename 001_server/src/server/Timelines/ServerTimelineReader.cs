/*
 * Lists the timelines a caller may see for a requested kind of access. All timelines are loaded
 * from the timeline service and narrowed by an authorization rule chosen from the access type.
 * They are then narrowed by a user filter on the owner id and streamed back one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines
{
    public class ServerTimelineReader : ITimelineReader
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTimelineAuthorizationReader _serverTimelineAuthorizationReader;
        private readonly IUserAccessor _userAccessor;

        public ServerTimelineReader(
            ITimelineService timelineService, ServerTimelineAuthorizationReader serverTimelineAuthorizationReader,
            IUserAccessor userAccessor)
        {
            _timelineService = timelineService;
            _serverTimelineAuthorizationReader = serverTimelineAuthorizationReader;
            _userAccessor = userAccessor;
        }

        public async IAsyncEnumerable<Timeline> GetTimelinesAsync(GetTimelinesQuery query,
                                                                  [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Every timeline is fetched before any filtering, and all authorization work finishes
            // before the first item is yielded.
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            IEnumerable<Timeline> authorizedTimelines;
            // View and Delete ask the authorization reader to check an operation for each
            // timeline, while Invite and ViewChangeLogs instead require write access to the
            // timeline's owner.
            switch (query.AccessType)
            {
                case TimelineAccessType.View: 
                    authorizedTimelines = await _serverTimelineAuthorizationReader
                                                    .GetAuthorizedTimelinesAsync(timelines, Operation.AccessTimeline, cancellationToken).ConfigureAwait(false);
                    break;

                case TimelineAccessType.Delete:
                    authorizedTimelines = await _serverTimelineAuthorizationReader
                                                    .GetAuthorizedTimelinesAsync(timelines, Operation.ManageTimelineInGrid, cancellationToken).ConfigureAwait(false);
                    break;

                case TimelineAccessType.Invite:
                case TimelineAccessType.ViewChangeLogs:
                    authorizedTimelines = timelines.Where(t => _serverTimelineAuthorizationReader.HasWriteAccessToTimeline(t.OwnerId)).ToArray();
                    break;

                default:
                    // Because this is an async iterator, an unknown access type throws when
                    // enumeration starts, not when the method is called.
                    throw new ArgumentOutOfRangeException(nameof(query.AccessType), query.AccessType, "Invalid access type.");
            }

            var matchesUser = UserFilterPredicate.Build(query.UserFilter, _userAccessor);

            // Where is lazy, so the owner predicate runs for each timeline only as the caller
            // pulls it.
            var timelinesWithUserFilter = authorizedTimelines.Where(t => matchesUser(t.OwnerId));

            foreach (var timeline in timelinesWithUserFilter)
                yield return timeline;
        }
    }
}
