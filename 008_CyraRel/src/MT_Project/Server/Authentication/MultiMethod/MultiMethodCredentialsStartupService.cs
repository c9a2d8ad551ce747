/*
 * Runs at startup so that the key pair is loaded or created before anything reads KeyPair;
 * stopping has no work to do.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodCredentialsStartupService(MultiMethodCredentialKeysStore credentials) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await credentials.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Done;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
