/*
 * At startup, resolves the OpenIddict application manager from a child lifetime scope. If no
 * application with the "cyvetorclient" client id exists, it registers one; repeated starts leave
 * an existing registration untouched. The registration is a public native client with implicit
 * consent and loopback redirect URIs for IPv4 and IPv6. Stopping does nothing.
 */
using Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

// Ensures the OpenIddict client application exists.
public class MultiMethodApplicationsStartupService(ILifetimeScope lifetimeScope) : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed when StartAsync returns, so the resolved manager is used only
        // within this call.
        using var scope = lifetimeScope.BeginLifetimeScope();
        var manager = scope.Resolve<IOpenIddictApplicationManager>();

        if (await manager.FindByClientIdAsync("cyvetorclient", cancellationToken).ConfigureAwait(false) is not null)
        {
            return StartupServiceStartResult.Completed;
        }

        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = "cyvetorclient",
            ApplicationType = OpenIddictConstants.ApplicationTypes.Native,
            ClientType = OpenIddictConstants.ClientTypes.Public,
            ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = "CyveTor client",
            RedirectUris = { new Uri("http://127.0.0.1/"), new Uri("http://[::1]/") },
        };

        await manager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);

        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
