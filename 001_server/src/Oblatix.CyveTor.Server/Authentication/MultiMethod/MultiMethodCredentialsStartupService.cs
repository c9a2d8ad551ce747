using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Loads the authorization server key material at startup, before any request is handled.
/// </summary>
public class MultiMethodCredentialsStartupService : IStartupService
{
    private readonly MultiMethodCredentials _credentials;

    public MultiMethodCredentialsStartupService(MultiMethodCredentials credentials)
    {
        _credentials = credentials;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // InitializeAsync returns at once when the keys are already loaded. An exception from
        // loading, generating or saving propagates out of StartAsync instead of being reported as
        // a result.
        await _credentials.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
