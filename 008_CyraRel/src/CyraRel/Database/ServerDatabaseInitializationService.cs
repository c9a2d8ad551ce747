/*
 * Returns ExitInstantly from startup when the arguments ask for database initialization, and
 * Continue otherwise. Stopping does nothing.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Database;

public class ServerDatabaseInitializationService(ServerStartupArguments startupArguments) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) => Task.FromResult(startupArguments.InitDb ? StartupServiceStartResult.ExitInstantly : StartupServiceStartResult.Continue);

    public Task StopAsync(CancellationToken cancellationToken) => Task.FromResult(true);
}
