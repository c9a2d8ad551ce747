/*
 * Finds, identifies and creates the per-user server tag timeline. Lookup and creation both derive
 * the single-instance key "tag-{userId}", which ties one tag timeline to each user. Reads go
 * through the timeline reader, filtered by access type. The ensure path looks the key up through
 * the timeline service and creates a ServerMaster timeline with the tag change-log schema only
 * when none is found. A timeline counts as the server tag timeline when its environment id equals
 * the current one and its schema is the tag schema.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Enums;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ServerTagging;

public class ServerTagTimelineService : ITagTimelineReader, ITagTimelineWriter
{
    private readonly IUserDatabase _userDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly ITimelineService _timelineService;
    private readonly ITimelineReader _timelineReader;
    private readonly GlobalAppSettings _globalAppSettings;

    public ServerTagTimelineService(
        IUserDatabase userDatabase,
        IUserAccessor userAccessor,
        ITimelineService timelineService,
        ITimelineReader timelineReader,
        GlobalAppSettings globalAppSettings)
    {
        _userDatabase = userDatabase;
        _userAccessor = userAccessor;
        _timelineService = timelineService;
        _timelineReader = timelineReader;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// When userId is null, the current user's id builds the key, while the query still receives
    /// the null. SingleOrDefaultAsync throws if more than one returned timeline has the key.
    /// </summary>
    public async Task<Timeline?> GetTagTimelineAsync(
        int? userId,
        TimelineAccessType accessType,
        CancellationToken cancellationToken)
    {
        var singleInstanceKey = GenerateServerTagSingleInstanceKey(userId ?? _userAccessor.User.UserId);

        var timeline = await _timelineReader
            .GetTimelinesAsync(GetTimelinesQuery.User(userId, accessType), cancellationToken)
            .SingleOrDefaultAsync(a => a.SingleInstanceKey == singleInstanceKey, cancellationToken)
            .ConfigureAwait(false);

        return timeline;
    }

    /// <summary>
    /// Reads the environment id from a fresh settings snapshot on each call. The string overload
    /// lets a caller checking many timelines read it once.
    /// </summary>
    public bool IsServerTagTimeline(Timeline timeline)
    {
        var deviceEnvironmentId = _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        return IsServerTagTimeline(timeline, deviceEnvironmentId);
    }

    public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
    {
        return IsServerTagTimeline(
            timelineEnvironmentId: timeline.EnvironmentId,
            timelineSchemaName: timeline.Schema.Type.Name,
            deviceEnvironmentId: deviceEnvironmentId);
    }

    /// <summary>
    /// Both values must match. For example, a tag-schema timeline from another environment returns
    /// false.
    /// </summary>
    public bool IsServerTagTimeline(
        string timelineEnvironmentId,
        string timelineSchemaName,
        string deviceEnvironmentId)
    {
        return timelineEnvironmentId == deviceEnvironmentId &&
               timelineSchemaName == ChangeLogSchemas.Tag.Type.Name;
    }

    public Task<Timeline?> GetOrCreateTagTimelineAsync(
        int? userId,
        CancellationToken cancellationToken)
    {
        return EnsureServerTagTimelineCreatedForUserAsync(
            userId ?? _userAccessor.User.UserId, cancellationToken);
    }

    /// <summary>
    /// Returns null when no user has the id, without creating anything. Cancellation is checked
    /// before the database call.
    /// </summary>
    public async Task<Timeline?> EnsureServerTagTimelineCreatedForUserAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var user = await _userDatabase
            .GetUsersAsync(cancellationToken, userId)
            .ConfigureAwait(false);

        if (!user.Any())
            return null;
        
        var clientEnvironment = _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment();

        var singleInstanceKey = GenerateServerTagSingleInstanceKey(userId);

        var timeline = await _timelineService
            .GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken)
            .ConfigureAwait(false);

        // Creates a timeline only when the key lookup returned null. The current environment is
        // recorded as the creator.
        timeline ??= await CreateServerTagTimelineAsync(
                userId, clientEnvironment, timelineProperties: null, cancellationToken)
            .ConfigureAwait(false);

        return timeline;
    }

    /// <summary>
    /// Uses a new GUID string as the timeline key. The single-instance key still ties the timeline
    /// to the user.
    /// </summary>
    public Task<Timeline> CreateServerTagTimelineAsync(
        int userId,
        SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties,
        CancellationToken cancellationToken)
    {
        return CreateServerTagTimelineAsync(
            Guid.NewGuid().ToString(),
            userId,
            createdFromEnvironment,
            timelineProperties,
            cancellationToken);
    }

    public async Task<Timeline> CreateServerTagTimelineAsync(
        string timelineKey,
        int userId,
        SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties,
        CancellationToken cancellationToken)
    {
        var singleInstanceKey = GenerateServerTagSingleInstanceKey(userId);

        // The owning environment comes from the current settings, while createdFromEnvironment is
        // passed through separately.
        var create = CreateTimeline.ServerMaster(
            timelineKey,
            singleInstanceKey,
            _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment(),
            userId,
            null,
            ChangeLogSchemas.Tag,
            timelineProperties,
            createdFromEnvironment);

        var timeline = await _timelineService
            .CreateTimelineAsync(create, cancellationToken)
            .ConfigureAwait(false);

        ApplicationLog.WriteInfo(
            $"Server tag timeline '{create.TimelineKey}' created for user '{userId}'.");

        return timeline;
    }

    /// <summary>
    /// For example, user 42 gives "tag-42". Lookup, ensure and create all depend on this exact
    /// form.
    /// </summary>
    private string GenerateServerTagSingleInstanceKey(int userId)
    {
        return $"tag-{userId}";
    }
}
