/*
 * At startup, loads the built-in timeline and environment view rules into the registry from the
 * current global settings snapshot. Stopping does nothing.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

public class
    RegisterTimelineViewPropertiesStartupService(
        ITimelineViewPropertiesRegistry timelineViewPropertiesRegistry,
        GlobalAppSettings globalAppSettings) :
    IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Each call appends a full extra set of rules. Because the first match wins, rules from
        // earlier calls keep taking effect.
        timelineViewPropertiesRegistry.RegisterTimelineProperties(globalAppSettings.GetSnapshot());
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
