/*
 * Adds an administrator account once at server startup, using the security service the factory
 * builds for a null argument. When an admin.username app setting is present it takes precedence,
 * and the startup arguments are not consulted. Stopping does nothing, so all work happens in
 * StartAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security;

public class AddAdministratorStartupService : IStartupService
{
	private readonly ISecurityService _securityService;
	private readonly ServerStartupArguments _startupArguments;
	private readonly GlobalAppSettings _appSettings;
	private readonly ILogger<AddAdministratorStartupService> _logger;

	public AddAdministratorStartupService(SecurityServiceFactory securityServiceFactory, ServerStartupArguments startupArguments, GlobalAppSettings appSettings, ILogger<AddAdministratorStartupService> logger)
	{
		_startupArguments = startupArguments;
		_appSettings = appSettings;
		_logger = logger;
		// Built once per instance with a null argument. StartAsync treats a null result from the
		// factory as nothing to do.
		_securityService = securityServiceFactory.Create(null);
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		if (_securityService is null)
		{
			return StartupServiceStartResult.NoAction;
		}

		var currentGlobalAppSettings = _appSettings.GetSnapshot();

		// A null setting means no username is configured, and control falls through to the startup
		// arguments.
		var username = currentGlobalAppSettings.Get<string?>("admin.username");
		if (username != null)
		{
			_logger.LogInformation("Admin is being added from settings.");
			var password = currentGlobalAppSettings.Get<string?>("admin.password");
			// From settings, an existing user is left unchanged and nothing is written to the
			// console. The result is ignored, and NoAction is returned either way.
			await _securityService.AddAdministratorAsync(
				username: username,
				password: password,
				updateUserIfExists: false,
				logToConsole: false,
				cancellationToken: cancellationToken
			).ConfigureAwait(false);
			return StartupServiceStartResult.NoAction;
		}

		if (_startupArguments.AddAdmin)
		{
			_logger.LogInformation("Admin is being added from startup arguments.");
			// From startup arguments, an existing user is updated and the outcome is written to
			// the console. Only this path can report Success.
			var result = await _securityService.AddAdministratorAsync(
				username: _startupArguments.Username!,
				password: _startupArguments.Password!,
				updateUserIfExists: true,
				logToConsole: true,
				cancellationToken: cancellationToken
			).ConfigureAwait(false);
			return result.IsSuccess() ? StartupServiceStartResult.Success : StartupServiceStartResult.NoAction;
		}

		return StartupServiceStartResult.NoAction;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(true);
	}
}
