/*
 * Finds and lazily creates one tag change-log timeline per user on the server, identified by a
 * single-instance key built from the user id (user 42 gives "tag-42"). Reads go through the
 * timeline reader, filtered by user and access type. Creation-related lookups go through the
 * timeline service instead. Creation first checks that the user exists, then looks the key up, and
 * only creates a new timeline when none is found. The IsServerTagTimeline overloads recognise such
 * timelines by environment and schema, not by key.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Helpers;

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

    public async Task<Timeline?> GetTagTimelineAsync(int? userId, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        // The key falls back to the current user when userId is null, while the query below
        // receives userId unchanged.
        string singleInstanceKey = GenerateServerTagSingleInstanceKey(userId ?? _userAccessor.User.UserId);
        // Several timelines may come back for the user; the single-instance key narrows them to
        // the tag timeline, and the result is null when none carries it.
        Timeline? timeline = await _timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId, accessType), cancellationToken)
            .SingleOrDefaultAsync(t => t.SingleInstanceKey == singleInstanceKey, cancellationToken)
            .ConfigureAwait(false);

        return timeline;
    }

    public bool IsServerTagTimeline(Timeline timeline)
    {
        // Uses the environment id from a fresh settings snapshot, so the check follows the
        // server's current environment.
        return IsServerTagTimeline(timeline, _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId());
    }

    public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
    {
        return IsServerTagTimeline(timeline.EnvironmentId, timeline.Schema.Type.Name, deviceEnvironmentId);
    }

    public bool IsServerTagTimeline(string timelineEnvironmentId, string timelineSchemaName, string deviceEnvironmentId)
    {
        // Both parts must match: a tag-schema timeline from another environment, or a non-tag
        // timeline from this one, yields false.
        return timelineEnvironmentId == deviceEnvironmentId
               && timelineSchemaName == ChangeLogSchemas.Tag.Type.Name;
    }

    public Task<Timeline?> GetOrCreateTagTimelineAsync(int? userId, CancellationToken cancellationToken)
    {
        // A null userId means the caller acts for the currently signed-in user.
        return EnsureServerTagTimelineCreatedForUserAsync(userId ?? _userAccessor.User.UserId, cancellationToken);
    }

    public async Task<Timeline?> EnsureServerTagTimelineCreatedForUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Throws before any database work if the call was already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var users = await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false);
        // An unknown user gets null rather than an exception, and no timeline is created for it.
        if (!users.Any())
        {
            return null;
        }

        SystemEnvironment systemEnvironment = _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment();
        string singleInstanceKey = GenerateServerTagSingleInstanceKey(userId);

        // Looking up by single-instance key first means repeated calls for the same user return
        // the existing timeline instead of creating another.
        Timeline? timeline = await _timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false);
        // The current system environment is passed as the created-from environment, and no extra
        // timeline properties are set.
        return timeline ?? await CreateServerTagTimelineAsync(userId, systemEnvironment, null, cancellationToken).ConfigureAwait(false);
    }

    public Task<Timeline> CreateServerTagTimelineAsync(
        int userId,
        SystemEnvironment createdFromEnvironment,
        TimelineProperty[]? timelineProperties,
        CancellationToken cancellationToken)
    {
        // A fresh GUID string becomes the timeline key, so every timeline created through this
        // overload gets a distinct key.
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
        string singleInstanceKey = GenerateServerTagSingleInstanceKey(userId);
        // Builds a server-master creation request that carries both keys, the current environment
        // as owner, the tag schema and the created-from environment given by the caller.
        var create = CreateTimeline.ServerMaster(
            timelineKey,
            singleInstanceKey,
            _globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment(),
            userId,
            null,
            ChangeLogSchemas.Tag,
            timelineProperties,
            createdFromEnvironment);

        Timeline timeline = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);

        // Logs the timeline key from the request together with the user id once the service has
        // returned the new timeline.
        ApplicationLog.WriteInfo($"Server tag timeline '{create.TimelineKey}' created for user '{userId}'.");
        return timeline;
    }

    private string GenerateServerTagSingleInstanceKey(int userId)
    {
        return $"tag-{userId}";
    }
}
