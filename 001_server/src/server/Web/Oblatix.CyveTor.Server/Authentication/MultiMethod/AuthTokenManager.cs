/*
 * Extends the OpenIddict token manager so that each token it populates records an owner resolved
 * from the descriptor's subject. When the principal carries a multi-method identity, the token
 * also stores a combined method key among its properties, which AuthTokenPropertiesHelper reads
 * back.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthTokenManager : OpenIddictTokenManager<AuthToken>
{
    private readonly UserCache _userCache;

    public AuthTokenManager(IOpenIddictTokenCache<AuthToken> cache, ILogger<OpenIddictTokenManager<AuthToken>> logger, IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIddictTokenStore<AuthToken> store, UserCache userCache)
        : base(cache, logger, options, store)
    {
        _userCache = userCache;
    }

    /// <summary>
    /// Base population runs first so the token's standard fields are set before the owner and the
    /// extra property are added.
    /// </summary>
    public override async ValueTask PopulateAsync(AuthToken token, OpenIddictTokenDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await base.PopulateAsync(token, descriptor, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        token.OwnerId = AuthDocumentOwnerHelper.ResolveOwner(_userCache, descriptor.Subject);

        // Principals without a multi-method identity keep only the owner assignment and the base
        // properties.
        var multiMethodIdentity = descriptor.Principal.GetMultiMethodIdentity();
        if (multiMethodIdentity == null)
            return;

        var descriptorProperties = descriptor.Properties.ToImmutableDictionary();
        var methodKey = AuthTokenPropertiesHelper.CreateMethodKey(multiMethodIdentity.MethodType, multiMethodIdentity.ExternalKey);
        // SetItem replaces any descriptor property of the same name. For example, type A and
        // external key k1 are stored as the JSON string "A/k1".
        var updatedProperties = descriptorProperties.SetItem(AuthTokenPropertiesHelper.MethodKey, JsonSerializer.SerializeToElement(methodKey));

        // Written through the store after base population, so this set, including the method key,
        // is what the token ends up holding.
        await base.Store.SetPropertiesAsync(token, updatedProperties, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }
}
