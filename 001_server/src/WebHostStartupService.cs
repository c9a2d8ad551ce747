/*
 * Starts the main web host as a startup service, first stopping the temporary starting page host.
 * It reports Started when the host's Start returns true and AlreadyStarted otherwise. Stopping
 * does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Hosting;

public class WebHostStartupService(IWebHost _webHost, ServerStartingHost _serverStartingHost) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _serverStartingHost.Stop();
        return Task.FromResult(_webHost.Start() ?
            StartupServiceStartResult.Started :
            StartupServiceStartResult.AlreadyStarted);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
