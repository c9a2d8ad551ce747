/*
 * Wires external-source teams into server startup and shutdown. Startup registers the Active
 * Directory reader, schedules the first refresh and starts watching user saves that can change
 * group membership. The scheduler passed in here is the same kind the observer schedules its
 * refreshes on.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamStartupService : IStartupService
{
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private readonly ExternalSourceTeamUserSavedObserver _externalSourceTeamUserSavedObserver;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    private readonly ActiveDirectory.ActiveDirectoryExternalSourceTeamReader _activeDirectoryExternalSourceTeamReader;

    public ExternalSourceTeamStartupService(ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler,
        ExternalSourceTeamUserSavedObserver externalSourceTeamUserSavedObserver,
        TeamSourceRegistry teamSourceRegistry,
        ActiveDirectory.ActiveDirectoryExternalSourceTeamReader activeDirectoryExternalSourceTeamReader)
    {
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
        _externalSourceTeamUserSavedObserver = externalSourceTeamUserSavedObserver;
        _teamSourceRegistry = teamSourceRegistry;
        _activeDirectoryExternalSourceTeamReader = activeDirectoryExternalSourceTeamReader;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The reader is registered before any refresh is scheduled, so it can be looked up by
        // source name; registering the same name twice throws.
        _teamSourceRegistry.RegisterExternalSourceTeamReader(
            ActiveDirectory.ActiveDirectoryTeamSource.Name, _activeDirectoryExternalSourceTeamReader);
        _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.FromMinutes(1), reschedule: false);
        _externalSourceTeamUserSavedObserver.Start();
        return Task.FromResult(StartupServiceStartResult.Ok);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer stops first, so no user save can schedule new work while the scheduler is
        // shutting down.
        _externalSourceTeamUserSavedObserver.Stop();
        await _externalSourceTeamRefreshScheduler.StopAsync().ConfigureAwait(false);
    }
}
