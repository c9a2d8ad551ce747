/*
 * Runs the pending sign-in switch once at startup and always reports success. Failures that
 * ApplyAsync records do not stop startup, but exceptions it throws propagate.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class SignInSystemSwitchStartupService : IStartupService
{
    private readonly SignInSystemSwitchService _signInSystemSwitchService;

    public SignInSystemSwitchStartupService(SignInSystemSwitchService signInSystemSwitchService)
    {
        _signInSystemSwitchService = signInSystemSwitchService;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await _signInSystemSwitchService.ApplyAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Success;
    }

    /// <summary>
    /// There is nothing to stop; the switch runs only at start.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
