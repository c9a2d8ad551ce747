/*
 * Connects a signed-in user's Google account in three steps, run in order. It creates or reuses
 * the user's timeline, commits the refresh token to the user's settings, and then lists the
 * account's calendars and saves all their ids as the calendars to read. The timeline is found by a
 * per-user single-instance key, so a reconnection passes the existing timeline key instead of a
 * new one.
 */
using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

/// <summary>
/// Connects a user's Google account: gives the user a Google Calendar timeline (one per user), whose events are read
/// from the source <see cref="SourceName"/>, and keeps the account's refresh token and the calendars read (the
/// account's calendars) in the user's settings.
/// </summary>
public class SettingsService(ITimelineService timelineService, GlobalAppSettings appSettings, ITenantAccessor tenantAccessor,
    DataAccessApi dataAccessApi, IE ie)
{
    public const string TimelineDeviceName = "Google Calendar";
    public const string DeviceId = "CyveTor.Server.Plugins.GoogleCalendar";
    /// <summary>
    /// The startup service registers the activity reader under this name. The timeline's
    /// TimelineSource carries the same name, which ties the timeline to that reader.
    /// </summary>
    public const string SourceName = "GoogleCalendar";

    /// <summary>
    /// The timeline's change-log schema, inherited from the group schema under its own name at
    /// version 1.0.0.0.
    /// </summary>
    public static readonly ChangeLogSchema CalendarSchema = ChangeLogSchemas.Group.CreateInherited("CyveTor/GoogleCalendar", new Version(1, 0, 0, 0));

    public async Task CreateTimelineAndSaveRefreshTokenAsync(ServerUser user, string refreshToken, CancellationToken cancellationToken)
    {
        // The same environment is passed twice to CreateTimeline.External. Its environment id is
        // built from the device id and the tenant's user id, which may be null.
        var systemEnvironment = new SystemEnvironment
        {
            { "deviceSystemName", TimelineDeviceName },
            { "deviceName", TimelineDeviceName },
            { "environmentId", PluginEnvironmentId.Create(DeviceId, tenantAccessor.Tenant.UserId) }
        };
        // There is one timeline per user: for example, user 42 gets the key googlecalendar/42, so
        // a second connection by that user finds the first timeline.
        var singleInstanceKey = $"googlecalendar/{user.UserId}";
        var existing = await timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false);
        // An existing timeline's key is passed again. A first connection gets a new GUID written
        // as 32 hex digits without hyphens.
        await timelineService.CreateTimelineAsync(
            CreateTimeline.External(existing?.TimelineKey ?? Guid.NewGuid().ToString("N"), singleInstanceKey, systemEnvironment,
                user.UserId, TimelineDeviceName, CalendarSchema, null, systemEnvironment, new TimelineSource(SourceName)),
            cancellationToken).ConfigureAwait(false);

        // Two separate updaters are used. The token is committed before the calendars are listed,
        // so it stays saved even if listing fails.
        await using (var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken).ConfigureAwait(false))
        {
            updater.SetGoogleCalendarRefreshToken(refreshToken, ie);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        var calendars = await dataAccessApi.GetCalendarList().ConfigureAwait(false);
        await using (var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken).ConfigureAwait(false))
        {
            // Every calendar the account lists is saved as one to read.
            updater.SetGoogleCalendarSettings(calendars.Select(c => c.Id).ToArray());
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
