using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>Applies a pending sign-in system switch on server start.</summary>
public class SignInSystemSwitchStartupService : IStartupService
{
    readonly SignInSystemSwitchService _signInSystemSwitchService;

    /// <summary>Creates the service.</summary>
    public SignInSystemSwitchStartupService(SignInSystemSwitchService signInSystemSwitchService)
    {
        _signInSystemSwitchService = signInSystemSwitchService;
    }

    /// <summary>Applies any pending switch.</summary>
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Exceptions from the switch end the start, but a failure that was recorded still returns
        // Started.
        await _signInSystemSwitchService.ApplyAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    /// <summary>Nothing to do.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
