using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// Provides the AI connection settings stored in global settings. Requires
/// the management permission.
/// </summary>
public class GetAiConnectionSettingsRequestHandler : IRequestHandler<GetAiConnectionSettingsRequest, GetAiConnectionSettingsResponse>
{
	private readonly GlobalAppSettings _appSettings;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	/// <summary>
	/// Initializes a new instance of the <see cref="GetAiConnectionSettingsRequestHandler"/> class.
	/// </summary>
	/// <param name="appSettings">Provides access to global settings (shared across tenants).</param>
	/// <param name="authorizationTokenAccessor">Provides access to the current authorization token.</param>
	public GetAiConnectionSettingsRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_appSettings = appSettings;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	/// <inheritdoc />
	public Task<GetAiConnectionSettingsResponse> Handle(GetAiConnectionSettingsRequest request, CancellationToken cancellationToken)
	{
		// Check the permission before reading anything, so that callers without it never receive
		// the stored API key.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageServerSettings);

		var snapshot = _appSettings.GetSnapshot(null, false);
		// This is null when no AI configuration is stored. Every field of the response is then
		// null, and the form shows empty.
		var config = snapshot.GetAiConfiguration();

		var response = new GetAiConnectionSettingsResponse(
			Endpoint: config?.Endpoint,
			Model: config?.Model,
			ApiKey: config?.ApiKey,
			ReasoningEffort: (config?.ReasoningEffort).FromSettingValue()?.ToModel());

		return Task.FromResult(response);
	}
}
