/*
 * Creates auto-tag timelines through the timeline service. Both public methods feed one private
 * overload. The interface method keeps the caller's key, name and home environment, and falls back
 * to the current user when no user id is given. The other method makes a fresh GUID key, leaves
 * the name empty and takes the home environment from the current settings snapshot. The private
 * overload derives a single-instance key from the user id, builds an external create request with
 * the AutoTag change-log schema, creates the timeline and logs it.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Timelines;

public class ServerAutoTagTimelineWriter(
  IUserAccessor userAccessor,
  GlobalAppSettings globalAppSettings,
  ITimelineService timelineService
) : IAutoTagTimelineWriter
{
  public Task<Timeline> CreateAutoTagTimelineAsync(
    string timelineKey,
    string? name,
    int? userId,
    SystemEnvironment homeEnvironment,
    SystemEnvironment createdFromEnvironment,
    TimelineProperty[] properties,
    CancellationToken cancellationToken
  ) =>
    CreateServerAutoTagTimelineAsync(
      timelineKey,
      userId ?? userAccessor.User.UserId,
      name,
      homeEnvironment,
      createdFromEnvironment,
      properties,
      cancellationToken);

  public Task<Timeline> CreateServerAutoTagTimelineAsync(
    int userId,
    SystemEnvironment createdFromEnvironment,
    TimelineProperty[] timelineProperties,
    CancellationToken cancellationToken
  ) =>
    CreateServerAutoTagTimelineAsync(
      Guid.NewGuid().ToString(),
      userId,
      null,
      globalAppSettings.GetSnapshot().GetCurrentSystemEnvironment(),
      createdFromEnvironment,
      timelineProperties,
      cancellationToken);

  private async Task<Timeline> CreateServerAutoTagTimelineAsync(
    string timelineKey,
    int userId,
    string? name,
    SystemEnvironment homeEnvironment,
    SystemEnvironment createdFromEnvironment,
    TimelineProperty[] timelineProperties,
    CancellationToken cancellationToken
  )
  {
    // The single-instance key is computed from the user id alone; the timeline key and
    // environments do not affect it.
    string singleInstanceKey = AutoTagTimelineKeyHelper.GetSingleInstanceKey(userId);

    CreateTimeline create = CreateTimeline.External(
      timelineKey,
      singleInstanceKey,
      homeEnvironment,
      userId,
      name,
      ChangeLogSchemas.AutoTag,
      timelineProperties,
      createdFromEnvironment);

    Timeline created = await timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);
    // Logging runs only after the service call returns, so a creation that throws is never logged.
    ApplicationLog.WriteInfo($"Server autotag timeline '{create.TimelineKey}' created for user '{userId}'.");

    return created;
  }
}
