/*
 * Runs authentication type resolution as a startup step and reports success once the type is
 * stored. A failure surfaces as an exception rather than a failed result, and stopping does
 * nothing.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthenticationTypeStartupService(AuthenticationTypeResolver authenticationTypeResolver) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await authenticationTypeResolver.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
