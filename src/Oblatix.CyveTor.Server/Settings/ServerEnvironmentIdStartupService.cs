using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// Gives the server its environment id at its first start, so that the timelines it keeps itself have a device.
/// </summary>
public class ServerEnvironmentIdStartupService(GlobalAppSettings appSettings) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (appSettings.GetSnapshotForGlobalScope().Get<string?>(EnvironmentSettingsExtensions.EnvironmentIdKey) != null)
        {
            return StartupServiceStartResult.NoAction;
        }

        await using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Update(EnvironmentSettingsExtensions.EnvironmentIdKey, Guid.NewGuid().ToString());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
