using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Server.Plugins.Zoom.Settings;

/// <summary>
/// Connects a user's Zoom account: gives the user a Zoom meetings timeline (one per user), whose meetings are read
/// from the source <see cref="SourceName"/>, and keeps the account's refresh token and Zoom user id in the user's settings.
/// </summary>
public class SettingsService(ITimelineService timelineService, GlobalAppSettings appSettings, IE ie)
{
    public const string TimelineDeviceName = "Zoom";
    public const string DeviceId = "CyveTor.Server.Plugins.Zoom";
    public const string SourceName = "Zoom";

    public static readonly ChangeLogSchema MeetingsSchema = ChangeLogSchemas.Group.CreateInherited("CyveTor/ZoomMeetings", new Version(1, 0, 0, 0));

    public async Task CreateTimelineAndSaveRefreshTokenAsync(ServerUser user, SystemEnvironment systemEnvironment,
        string? zoomUserId, string refreshToken, CancellationToken cancellationToken)
    {
        var singleInstanceKey = $"zoom/{user.UserId}";
        var existing = await timelineService.GetTimelineBySingleInstanceKeyAsync(singleInstanceKey, cancellationToken).ConfigureAwait(false);
        await timelineService.CreateTimelineAsync(
            CreateTimeline.External(existing?.TimelineKey ?? Guid.NewGuid().ToString("N"), singleInstanceKey, systemEnvironment,
                user.UserId, TimelineDeviceName, MeetingsSchema, null, systemEnvironment, new TimelineSource(SourceName)),
            cancellationToken).ConfigureAwait(false);

        await using var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken).ConfigureAwait(false);
        updater.SetZoomRefreshToken(refreshToken, ie);
        updater.SetZoomUserId(zoomUserId);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
