/*
 * Returns the stored Entra sign-in settings to a caller allowed to manage the app, checking that
 * right before anything is read. One settings snapshot supplies both the configuration and the
 * server URL. The response adds the fixed callback path and the redirect addresses that path gives
 * on the configured server and on the current request's host.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

public record GetEntraConfigurationResponse(
	string TenantId,
	string ClientId,
	string ClientSecret,
	string NativeClientId,
	string CallbackPath,
	string[] RedirectUris);

public class GetEntraConfigurationRequestHandler(
	GlobalAppSettings appSettings,
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	IHttpContextAccessor httpContextAccessor)
	: IRequestHandler<GetEntraConfigurationRequest, GetEntraConfigurationResponse>
{
	public Task<GetEntraConfigurationResponse> Handle(GetEntraConfigurationRequest request,
		CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageApp);

		var snapshot = appSettings.GetSnapshot();
		// Without stored settings, the tenant and native client id are null and the client id and
		// secret are empty; a null tenant becomes an empty string in the response.
		var configuration = snapshot.GetEntraConfiguration() ??
		                    new EntraConfiguration(TenantId: null, ClientId: "", ClientSecret: "",
			                    NativeClientId: null);

		var response = new GetEntraConfigurationResponse(
			configuration.TenantId?.ToString("D") ?? "",
			configuration.ClientId,
			configuration.ClientSecret,
			configuration.NativeClientId,
			"/sign-in/entra/callback",
			GetRedirectUris(snapshot));

		return Task.FromResult(response);
	}

	private string[] GetRedirectUris(IGlobalAppSettingsSnapshot snapshot)
	{
		// Trailing slashes are trimmed so the path joins with a single slash. Outside a request
		// the second address is null and OfType drops it. Distinct ignores letter case, so two
		// addresses that differ only in case give one entry.
		var serverUrl = snapshot.GetActualServerUrl().TrimEnd('/') + "/sign-in/entra/callback";
		var currentRequestUrl = httpContextAccessor.HttpContext?.Request.GetAbsoluteUrl("/sign-in/entra/callback");
		return new[] { serverUrl, currentRequestUrl }
			.OfType<string>()
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}
}
