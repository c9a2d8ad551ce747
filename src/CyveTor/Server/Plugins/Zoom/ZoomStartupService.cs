using CyveTor.Server.Plugins.Zoom.DataAccess;
using CyveTor.Server.Plugins.Zoom.Settings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Timelines;

namespace CyveTor.Server.Plugins.Zoom;

/// <summary>
/// Registers the reader of the Zoom meetings timelines under the plugin's source name, so that their
/// activities (such as the meetings AI tagging reads) are read from the connected account.
/// </summary>
public class ZoomStartupService(TimelineSourceRegistry timelineSourceRegistry, ActivityReader activityReader) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.SourceName, activityReader);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
