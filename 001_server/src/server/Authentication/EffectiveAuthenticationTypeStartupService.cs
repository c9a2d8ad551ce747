/*
 * Runs the authentication type resolution as a startup step, so the effective type is set before
 * anything reads it. It reports synchronous completion once resolution has finished, and it has
 * nothing to undo on stop.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthenticationTypeStartupService : IStartupService
{
	private readonly AuthenticationTypeResolver _authenticationTypeResolver;

	public EffectiveAuthenticationTypeStartupService(AuthenticationTypeResolver authenticationTypeResolver)
	{
		_authenticationTypeResolver = authenticationTypeResolver;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		await _authenticationTypeResolver.InitializeAsync(cancellationToken).ConfigureAwait(false);

		return StartupServiceStartResult.CompletedSynchronously;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
