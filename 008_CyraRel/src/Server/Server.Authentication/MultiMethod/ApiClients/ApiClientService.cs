/*
 * Manages API clients stored as OpenIddict applications: it lists them, creates them, renames them
 * and changes their redirect URIs, replaces a secret and deletes them. Every public method opens a
 * profiler scope and checks the caller's right to manage API clients before reading anything.
 * Lookups by client id go through GetApplicationAsync, which reports any application that is not
 * an API client as not found. Names are trimmed and checked for uniqueness across all stored
 * applications. A plain secret leaves this class only as the return value of CreateAsync and
 * RegenerateSecretAsync.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared.Security;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

public class ApiClientService
{
	private readonly AuthApplicationDatabase _applicationDatabase;
	private readonly IOpenIddictApplicationManager _applicationManager;
	private readonly ApiUsageDatabase _apiUsageDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public ApiClientService(AuthApplicationDatabase applicationDatabase, IOpenIddictApplicationManager applicationManager, ApiUsageDatabase apiUsageDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_applicationDatabase = applicationDatabase;
		_applicationManager = applicationManager;
		_apiUsageDatabase = apiUsageDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public async Task<IReadOnlyList<ApiClient>> GetAllAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ApiClientService.GetAll");

		AssertCanManageApiClients();

		var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// Only API clients are listed; other stored applications are filtered out.
		return applications
			.Where(a => a.IsApiClient())
			.Select(ApiClient.Create)
			.ToArray();
	}

	public async Task<CreatedApiClient> CreateAsync(string name, ApiClientType type, IReadOnlyList<string> redirectUris, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ApiClientService.Create");

		AssertCanManageApiClients();

		var validName = ValidateName(name);
		var validRedirectUris = ApiClientRedirectUris.Validate(type, redirectUris);
		// The name and redirect URIs are validated before any write, so a bad request changes
		// nothing.
		await AssertNameIsFreeAsync(validName, ownClientId: null, cancellationToken).ConfigureAwait(false);

		// A native client has no secret.
		var secret = type == ApiClientType.Confidential
			? RandomSecret.Generate()
			: null;

		// Confidential clients become web applications with a confidential client type; any other
		// type becomes a native, public client. The client id is a new GUID written as 32 hex
		// digits without hyphens.
		var descriptor = new OpenIddictApplicationDescriptor
		{
			ClientId = Guid.NewGuid().ToString("N"),
			ClientSecret = secret,
			ApplicationType = type == ApiClientType.Confidential
				? OpenIddictConstants.ApplicationTypes.Web
				: OpenIddictConstants.ApplicationTypes.Native,
			ClientType = type == ApiClientType.Confidential
				? OpenIddictConstants.ClientTypes.Confidential
				: OpenIddictConstants.ClientTypes.Public,
			ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
			DisplayName = validName,
		};
		descriptor.RedirectUris.UnionWith(validRedirectUris);

		var application = (AuthApplication)await _applicationManager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);

		return new CreatedApiClient(ApiClient.Create(application), secret);
	}

	public async Task<ApiClient> UpdateAsync(string clientId, string name, IReadOnlyList<string> redirectUris, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ApiClientService.Update");

		AssertCanManageApiClients();

		var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);
		var validName = ValidateName(name);
		// The type is read from the stored application, so an update cannot change it, and the
		// redirect URIs are checked against that type.
		var validRedirectUris = ApiClientRedirectUris.Validate(ApiClient.ReadType(application), redirectUris);
		// Passing the client's own id lets it keep its current name.
		await AssertNameIsFreeAsync(validName, ownClientId: clientId, cancellationToken).ConfigureAwait(false);

		var descriptor = new OpenIddictApplicationDescriptor();
		// Copying the stored state first keeps every field that this method does not set.
		await _applicationManager.PopulateAsync(descriptor, application, cancellationToken).ConfigureAwait(false);
		descriptor.DisplayName = validName;
		// Clearing before the union replaces the redirect URIs instead of adding to them.
		descriptor.RedirectUris.Clear();
		descriptor.RedirectUris.UnionWith(validRedirectUris);

		await _applicationManager.UpdateAsync(application, descriptor, cancellationToken).ConfigureAwait(false);

		return ApiClient.Create(application);
	}

	public async Task<string> RegenerateSecretAsync(string clientId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ApiClientService.RegenerateSecret");

		AssertCanManageApiClients();

		var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);

		// Only confidential clients hold a secret, so other types are refused here.
		if (ApiClient.ReadType(application) != ApiClientType.Confidential)
		{
			throw new ArgumentValidationException("A native application has no secret.");
		}

		var secret = RandomSecret.Generate();
		await _applicationManager.UpdateAsync(application, secret, cancellationToken).ConfigureAwait(false);

		return secret;
	}

	public async Task DeleteAsync(string clientId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ApiClientService.Delete");

		AssertCanManageApiClients();

		var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);
		await _applicationManager.DeleteAsync(application, cancellationToken).ConfigureAwait(false);
		// Usage records are removed only after the application is deleted; if that delete throws,
		// the usage records stay.
		await _apiUsageDatabase.DeleteAsync("client", clientId, cancellationToken).ConfigureAwait(false);
	}

	private void AssertCanManageApiClients()
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageApiClients);
	}

	/// <summary>
	/// Finds an application that is an API client.
	/// </summary>
	private async Task<AuthApplication> GetApplicationAsync(string clientId, CancellationToken cancellationToken)
	{
		var application = await _applicationDatabase.GetByClientIdAsync(clientId, cancellationToken).ConfigureAwait(false);

		if (application?.IsApiClient() != true)
		{
			throw new NotFoundException($"API client {clientId} not found.");
		}

		return application;
	}

	private static string ValidateName(string name)
	{
		// Surrounding spaces are dropped, so "  My App " becomes "My App", and a name made only of
		// spaces is refused.
		var validName = name.Trim();

		if (validName.Length == 0)
		{
			throw new ArgumentValidationException("The name is required.");
		}

		return validName;
	}

	private async Task AssertNameIsFreeAsync(string name, string? ownClientId, CancellationToken cancellationToken)
	{
		var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// All other applications are checked, including those that are not API clients.
		if (applications.Any(a => a.ClientId != ownClientId && a.HasName(name)))
		{
			throw new ArgumentValidationException($"The name '{name}' is already in use.", ApiClientErrorCodes.NameInUse);
		}
	}
}
