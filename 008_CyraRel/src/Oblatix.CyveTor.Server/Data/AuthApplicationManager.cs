/*
 * Extends the OpenIddict application manager so every application also receives a shared set of
 * permissions, which is built once at construction from the registered grant descriptors.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthApplicationManager : OpenIddictApplicationManager<AuthApplication>
{
    private readonly IReadOnlyList<string> _sharedPermissions;

    public AuthApplicationManager(
        IOpenIddictApplicationCache<AuthApplication> cache,
        ILogger<OpenIddictApplicationManager<AuthApplication>> logger,
        IOptionsMonitor<OpenIddictCoreOptions> options,
        IOpenIddictApplicationStore<AuthApplication> store,
        IEnumerable<TokenGrantDescriptor> grants)
        : base(cache, logger, options, store)
    {
        _sharedPermissions = MultiMethodClientPermissions.Create(grants);
    }

    public override async ValueTask<ImmutableArray<string>> GetPermissionsAsync(
        AuthApplication application,
        CancellationToken cancellationToken = default)
    {
        var permissions = await base.GetPermissionsAsync(application, cancellationToken).ConfigureAwait(false);
        // Shared permissions come first, and duplicates are removed by ordinal comparison: shared
        // [a, b] and stored [b, c] give [a, b, c]. The resulting array is wrapped without another
        // copy.
        return ImmutableCollectionsMarshal.AsImmutableArray(_sharedPermissions.Union(permissions, StringComparer.Ordinal).ToArray());
    }
}
