/*
 * Creates auto-tag timelines on the server through the timeline service, using the AutoTag
 * change-log schema. The two public entry points fill in missing values and then share one private
 * method that builds, stores and logs the timeline. One fills a missing user id from the current
 * user. The other makes a fresh GUID key with no name and takes the home environment from the
 * current settings snapshot.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Timelines;

#pragma warning disable CA1716

public class ServerAutoTagTimelineWriter : IAutoTagTimelineWriter
{
    private readonly IUserAccessor _userAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;

    public ServerAutoTagTimelineWriter(IUserAccessor userAccessor, GlobalAppSettings globalAppSettings, ITimelineService timelineService)
    {
        _userAccessor = userAccessor;
        _globalAppSettings = globalAppSettings;
        _timelineService = timelineService;
    }

    /// <summary>
    /// A null userId falls back to the signed-in user's id. The name and userId arguments swap
    /// places when passed on, to match the private method's parameter order.
    /// </summary>
    public Task<Timeline> CreateAutoTagTimelineAsync(string timelineKey, string name, int? userId, SystemEnvironment homeEnvironment,
        SystemEnvironment createdFromEnvironment, TimelineProperty[] properties, CancellationToken cancellationToken)
    {
        return
            CreateServerAutoTagTimelineAsync(timelineKey, userId ?? _userAccessor.User.UserId, name, homeEnvironment, createdFromEnvironment, properties, cancellationToken);
    }

    public Task<Timeline> CreateServerAutoTagTimelineAsync(int userId, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties,
        CancellationToken cancellationToken)
    {
        // Each call makes a new GUID key, so repeated calls give distinct timeline keys. The home
        // environment is read from a fresh settings snapshot at call time.
        return CreateServerAutoTagTimelineAsync(Guid.NewGuid().ToString(), userId, null, _globalAppSettings.GetSnapshot(null, false).GetCurrentSystemEnvironment(), createdFromEnvironment,
            timelineProperties, cancellationToken);
    }

    private async Task<Timeline> CreateServerAutoTagTimelineAsync(string timelineKey, int userId, string? name, SystemEnvironment homeEnvironment,
        SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
    {
        // The creation key is derived only from userId and is separate from timelineKey; both are
        // passed to CreateTimeline.External.
        var timelineKeyForCreation = AutoTagTimelineKeyHelper.GetSingleInstanceKey(userId);

        var newTimeline = CreateTimeline.External(timelineKey, timelineKeyForCreation, homeEnvironment, userId, name, ChangeLogSchemas.AutoTag, timelineProperties,
            createdFromEnvironment, null);

        var createdTimeline = await _timelineService.CreateTimelineAsync(newTimeline, cancellationToken).ConfigureAwait(false);

        // Logging runs only after the service call completes without throwing.
        ApplicationLog.WriteInfo($"Server autotag timeline '{newTimeline.TimelineKey}' created for user '{userId}'.", Array.Empty<object>());

        return createdTimeline;
    }
}
