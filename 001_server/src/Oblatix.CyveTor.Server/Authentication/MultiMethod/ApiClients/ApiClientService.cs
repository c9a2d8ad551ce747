/*
 * Manages API clients that are stored as OpenIddict applications: listing, creating, updating,
 * secret regeneration and deletion. Every public method first checks that the current
 * authorization token allows controlling API clients. It then reads applications through the
 * application database and writes changes through the OpenIddict application manager. Names are
 * trimmed and must differ from those of all other stored applications, and redirect URIs are
 * validated for the client's type. Only web clients get a secret, which is returned to the caller,
 * and deleting a client also removes its usage records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

public class ApiClientService
{
    private readonly AuthApplicationDatabase _applicationDatabase;
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly ApiUsageDatabase _apiUsageDatabase;
    /// <summary>
    /// Supplies the token whose permissions AssertCanManageApiClients checks.
    /// </summary>
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public ApiClientService(
        AuthApplicationDatabase applicationDatabase,
        IOpenIddictApplicationManager applicationManager,
        ApiUsageDatabase apiUsageDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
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
        // Stored applications that are not API clients are left out of the list.
        return applications.Where(a => a.IsApiClient()).Select(ApiClient.Create).ToArray();
    }

    public async Task<CreatedApiClient> CreateAsync(string name, ApiClientType type, IReadOnlyList<string> redirectUris, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiClientService.Create");

        AssertCanManageApiClients();

        // The name, the redirect URIs and name uniqueness are all checked before anything is
        // written, so a failed check leaves the store unchanged.
        var validName = ValidateName(name);
        var validRedirectUris = ApiClientRedirectUris.Validate(type, redirectUris);
        await AssertNameIsFreeAsync(validName, null, cancellationToken).ConfigureAwait(false);

        // Web clients are confidential and get a generated secret, while native clients are public
        // with a null secret, which CreatedApiClient carries back as null.
        var secret = type == ApiClientType.Web ? RandomSecret.Generate() : null;
        // The client id is a new GUID in "N" format, 32 hex digits without hyphens, and the
        // consent type is implicit.
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = Guid.NewGuid().ToString("N"),
            ClientSecret = secret,
            ApplicationType = type == ApiClientType.Web ? OpenIddictConstants.ApplicationTypes.Web : OpenIddictConstants.ApplicationTypes.Native,
            ClientType = type == ApiClientType.Web ? OpenIddictConstants.ClientTypes.Confidential : OpenIddictConstants.ClientTypes.Public,
            ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = validName,
        };
        descriptor.RedirectUris.UnionWith(validRedirectUris);
        var application = await _applicationManager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);
        // The cast assumes the application manager returns AuthApplication entities.
        return new CreatedApiClient(ApiClient.Create((AuthApplication)application), secret);
    }

    public async Task<ApiClient> UpdateAsync(string clientId, string name, IReadOnlyList<string> redirectUris, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiClientService.Update");

        AssertCanManageApiClients();
        // Loading the application first turns an unknown id, or an application that is not an API
        // client, into NotFoundException before any validation runs.
        var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);
        var validName = ValidateName(name);
        // The stored type is kept, because an update never changes it, and the redirect URIs are
        // checked against it.
        var validRedirectUris = ApiClientRedirectUris.Validate(ApiClient.ReadType(application), redirectUris);
        // The client's own id is excluded, so keeping the current name does not count as a clash.
        await AssertNameIsFreeAsync(validName, clientId, cancellationToken).ConfigureAwait(false);

        // Replace only the paths this action owns, keeping the permissions and everything else as they are.
        var descriptor = new OpenIddictApplicationDescriptor();
        await _applicationManager.PopulateAsync(descriptor, application, cancellationToken).ConfigureAwait(false);
        descriptor.DisplayName = validName;
        // Clearing before the union makes the new list replace the old URIs rather than add to
        // them; an empty list leaves the client with none.
        descriptor.RedirectUris.Clear();
        descriptor.RedirectUris.UnionWith(validRedirectUris);
        await _applicationManager.UpdateAsync(application, descriptor, cancellationToken).ConfigureAwait(false);
        return ApiClient.Create(application);
    }

    /// <summary>
    /// Returns the new secret, which cannot be read afterwards.
    /// </summary>
    public async Task<string> RegenerateSecretAsync(string clientId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiClientService.RegenerateSecret");

        AssertCanManageApiClients();
        var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);
        // Native clients are public and hold no secret, so regeneration is refused for them.
        if (ApiClient.ReadType(application) != ApiClientType.Web) throw new ArgumentValidationException("A native application has no secret.");
        var secret = RandomSecret.Generate();
        // This UpdateAsync overload stores the new secret in place of the previous one, so the old
        // secret stops working.
        await _applicationManager.UpdateAsync(application, secret, cancellationToken).ConfigureAwait(false);
        return secret;
    }

    public async Task DeleteAsync(string clientId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiClientService.Delete");

        AssertCanManageApiClients();
        var application = await GetApplicationAsync(clientId, cancellationToken).ConfigureAwait(false);
        await _applicationManager.DeleteAsync(application, cancellationToken).ConfigureAwait(false);
        // Usage records keyed by "client" and this client id are removed after the application
        // itself is deleted.
        await _apiUsageDatabase.DeleteAsync("client", clientId, cancellationToken).ConfigureAwait(false);
    }

    private void AssertCanManageApiClients()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ControlApiClients);
    }

    private async Task<AuthApplication> GetApplicationAsync(string clientId, CancellationToken cancellationToken)
    {
        var application = await _applicationDatabase.GetByClientIdAsync(clientId, cancellationToken).ConfigureAwait(false);
        // A missing application and one that is not an API client both give the same
        // NotFoundException.
        return application?.IsApiClient() == true ? application : throw new NotFoundException($"API client {clientId} not found.");
    }

    private static string ValidateName(string name)
    {
        // Surrounding whitespace is cut, so " Sync " is stored as "Sync", and a name made only of
        // spaces is rejected.
        var trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentValidationException("The name is required.");
        return trimmed;
    }

    private async Task AssertNameIsFreeAsync(string name, string? ownClientId, CancellationToken cancellationToken)
    {
        var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Every stored application is checked, not only API clients, so a client cannot take any
        // other application's name; on create ownClientId is null and excludes nothing.
        if (applications.Any(a => a.ClientId != ownClientId && a.HasName(name))) throw new ArgumentValidationException($"The name '{name}' is already in use.", ApiClientErrorCodes.NameInUse);
    }
}
