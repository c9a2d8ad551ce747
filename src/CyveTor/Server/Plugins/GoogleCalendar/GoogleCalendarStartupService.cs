using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Timelines;

namespace CyveTor.Server.Plugins.GoogleCalendar;

/// <summary>
/// Registers the reader of the Google Calendar timelines under the plugin's source name, so that their
/// activities (such as the meetings AI tagging reads) are read from the connected account.
/// </summary>
public class GoogleCalendarStartupService(TimelineSourceRegistry timelineSourceRegistry, ActivityReader activityReader) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.SourceName, activityReader);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
