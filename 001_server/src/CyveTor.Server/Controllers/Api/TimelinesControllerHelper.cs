/*
 * Builds the timeline list for the API. GetTimelinesAsync narrows the timelines from the timeline
 * service by key, source type, ownership, environment and schema, then sends them through the read
 * authorization check. It returns them together with every timeline environment and a user lookup
 * keyed by user id. CanTimelineBeRepublished separately decides republishing from ownership and
 * from how long ago the timeline was last updated, compared against a configured minimum. The
 * class keeps no state beyond its injected services.
 */
using Microsoft.AspNetCore.Http;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class TimelinesControllerHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IUserDatabase _userDatabase;
        private readonly IUserAccessor _userAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly TimeProvider _timeProvider;
        private readonly ITimelineAuthorizationReader _timelineAuthorizationReader;

        public TimelinesControllerHelper(
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IUserDatabase userDatabase,
            IUserAccessor userAccessor,
            GlobalAppSettings globalAppSettings,
            TimeProvider timeProvider,
            ITimelineAuthorizationReader timelineAuthorizationReader)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _userDatabase = userDatabase;
            _userAccessor = userAccessor;
            _globalAppSettings = globalAppSettings;
            _timeProvider = timeProvider;
            _timelineAuthorizationReader = timelineAuthorizationReader;
        }

        /// <summary>
        /// Entry point for listing timelines; the source-type choice becomes a predicate through
        /// its Includes member before the shared filtering runs.
        /// </summary>
        public async Task<GetTimelinesResult> GetTimelinesAsync(
            string? timelineKey,
            bool ownedOnly,
            string[]? environmentIds,
            string? schemaName,
            IncludeTimelineSourceType includeTimelineSourceType,
            CancellationToken cancellationToken)
        {
            // The using declaration keeps the profiling scope open until the method returns, so
            // the timing covers the whole await.
            using var _ = Profiler.Task("TimelinesControllerHelper.GetTimelines");
            return await this.GetTimelinesWithFilterAsync(
                timelineKey,
                ownedOnly,
                environmentIds,
                schemaName,
                includeTimelineSourceType.Includes,
                cancellationToken).ConfigureAwait(false);
        }

        private async Task<GetTimelinesResult> GetTimelinesWithFilterAsync(
            string? timelineKey,
            bool ownedOnly,
            string[]? environmentIds,
            string? schemaName,
            Func<Timeline, bool>? timelineFilter,
            CancellationToken cancellationToken)
        {
            // A given key yields a one-element sequence, or an empty one if the lookup returns
            // null; without a key every timeline is fetched.
            var filteredTimelines = timelineKey != null
                ? await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) is { } timeline ? [timeline] : []
                : await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            if (timelineFilter != null)
            {
                // Each Where only chains a lazy filter; none of them runs until the array is built
                // for the authorization call.
                filteredTimelines = filteredTimelines.Where(timelineFilter);
            }

            if (ownedOnly)
            {
                // The current user is read when the filter is evaluated, not when it is added.
                filteredTimelines = filteredTimelines.Where(x => x.OwnerId == _userAccessor.User.UserId);
            }

            // A null or empty id array applies no environment filter, rather than one that matches
            // nothing.
            if (environmentIds?.Any() == true)
            {
                filteredTimelines = filteredTimelines.Where(x => x.EnvironmentId.IsAnyOf(environmentIds));
            }

            // A null or empty schema name likewise leaves the schema unfiltered.
            if (!string.IsNullOrEmpty(schemaName))
            {
                filteredTimelines = filteredTimelines.Where(x => x.Schema.Type.Name == schemaName);
            }

            var timelineEnvironments = await _timelineEnvironmentDatabase
                .GetAllAsync(cancellationToken)
                .ConfigureAwait(false);
            // Authorization runs after all filters, so only the narrowed set is checked, for the
            // Read operation.
            var timelines = await _timelineAuthorizationReader.GetAuthorizedTimelinesAsync(
                filteredTimelines.ToArray(),
                Operation.Read,
                cancellationToken).ConfigureAwait(false);
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
                .ConfigureAwait(false);
            // ToDictionary throws if two users share a UserId.
            var usersDictionary = users.ToDictionary(u => u.UserId, u => u);

            return new GetTimelinesResult(timelines, timelineEnvironments, new Dictionary<int, ServerUser>(usersDictionary));
        }

        public bool CanTimelineBeRepublished(Timeline timeline, int userId)
        {
            // Non-owners can never republish, whatever the timeline's age.
            if (timeline.OwnerId != userId)
            {
                return false;
            }

            var minAge = _globalAppSettings.GetSnapshot().GetGeneralMinRepublishTime();
            var age = _timeProvider.GetUtcDateTimeNow() - timeline.LastUpdate.UpdatedUtcTime;
            // A negative minimum always blocks republishing. For example, with a minimum of 10
            // minutes, a timeline last updated 15 minutes ago gives true, and one updated 5
            // minutes ago gives false.
            return minAge >= TimeSpan.Zero && age >= minAge;
        }
    }
}
