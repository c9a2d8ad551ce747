/*
 * Extends the OpenIddict authorization manager so each populated authorization also gets an owner
 * id, resolved from the descriptor's subject through the injected user cache.
 */
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthAuthorizationManager : OpenIddictAuthorizationManager<AuthAuthorization>
{
    /// <summary>
    /// Used only in PopulateAsync to map a subject to an owner id.
    /// </summary>
    private readonly UserCache _userCache;
    
    public AuthAuthorizationManager(IOpenIddictAuthorizationCache<AuthAuthorization> cache, ILogger<OpenIddictAuthorizationManager<AuthAuthorization>> logger, IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIddictAuthorizationStore<AuthAuthorization> store, UserCache userCache)
        : base(cache, logger, options, store)
    {
        _userCache = userCache;
    }

    public override async ValueTask PopulateAsync(AuthAuthorization authorization, OpenIddictAuthorizationDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        // The base step fills the standard fields first; OwnerId is then set separately below.
        await base.PopulateAsync(authorization, descriptor, cancellationToken).ConfigureAwait(false);
        authorization.OwnerId = AuthDocumentOwnerHelper.ResolveOwner(_userCache, descriptor.Subject!);
    }
}
