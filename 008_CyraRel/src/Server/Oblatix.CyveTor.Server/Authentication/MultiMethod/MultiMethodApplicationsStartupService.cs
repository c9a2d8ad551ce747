/*
 * Makes sure the OpenIddict application with client id "cyvetorclient" exists when the server
 * starts. It opens a child Autofac scope, resolves the application manager from that scope and
 * looks the client up. If the client is missing, it registers it as a public native client with
 * implicit consent and loopback redirect URIs for IPv4 and IPv6. Stopping does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using OpenIddict.Abstractions;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodApplicationsStartupService : IStartupService
{
    private readonly ILifetimeScope _lifetimeScope;

    public MultiMethodApplicationsStartupService(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        using ILifetimeScope lifetimeScope = _lifetimeScope.BeginLifetimeScope();
        // The manager comes from a child scope that is disposed when StartAsync returns, so it is
        // used only within this call.
        IOpenIddictApplicationManager manager = lifetimeScope.Resolve<IOpenIddictApplicationManager>();

        object? application = await manager.FindByClientIdAsync("cyvetorclient", cancellationToken)
            .ConfigureAwait(false);

        // An existing registration is returned untouched, so a change to the descriptor below
        // never updates a client that was already created.
        if (application != null)
        {
            return StartupServiceStartResult.Completed;
        }

        OpenIddictApplicationDescriptor descriptor = new()
        {
            ClientId = "cyvetorclient",
            ApplicationType = OpenIddictConstants.ApplicationTypes.Native,
            ClientType = OpenIddictConstants.ClientTypes.Public,
            ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = "CyveTor client",
            RedirectUris =
            {
                new Uri("http://127.0.0.1/"),
                new Uri("http://[::1]/"),
            },
        };

        await manager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
