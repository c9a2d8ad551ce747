using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// Saves the AI connection settings to global settings. Requires the management
/// permission.
/// </summary>
public class SaveAiConnectionSettingsRequestHandler : IRequestHandler<SaveAiConnectionSettingsRequest, Unit>
{
	private readonly GlobalAppSettings _appSettings;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	/// <summary>
	/// Initializes a new instance of the <see cref="SaveAiConnectionSettingsRequestHandler"/> class.
	/// </summary>
	/// <param name="appSettings">Provides access to global settings (shared across tenants).</param>
	/// <param name="multitenancySettings">Tells whether multitenancy is enabled.</param>
	/// <param name="authorizationTokenAccessor">Provides access to the current authorization token.</param>
	public SaveAiConnectionSettingsRequestHandler(GlobalAppSettings appSettings, IMultitenancySettings multitenancySettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_appSettings = appSettings;
		_multitenancySettings = multitenancySettings;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	/// <inheritdoc />
	public async Task<Unit> Handle(SaveAiConnectionSettingsRequest request, CancellationToken cancellationToken)
	{
		// Authorize before taking an updater, so that a rejected caller never opens one.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageServerSettings);

		// Multitenancy decides which updater scope receives the write.
		IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
			? await _appSettings.GetUpdaterAsync(cancellationToken)
			: await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

		// The updater is disposed even if the commit throws or is cancelled.
		using (updater)
		{
			// The whole configuration is replaced on every save. A blank field clears its setting
			// instead of keeping the old value.
			updater.SetAiConfiguration(new AiConfiguration(
				Endpoint: TrimToNull(request.Endpoint),
				ApiKey: TrimToNull(request.ApiKey),
				Model: TrimToNull(request.Model),
				ReasoningEffort: request.ReasoningEffort?.ToReasoningEffort().ToSettingValue()));

			await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}

		return Unit.Value;
	}

	/// <summary>
	/// "  gpt  " becomes "gpt". "   ", "" and null all become null.
	/// </summary>
	private static string? TrimToNull(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
