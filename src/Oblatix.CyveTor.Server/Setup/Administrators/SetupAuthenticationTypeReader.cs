using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Administrators;

/// <summary>
/// Reads the authentication type that the server will use, as the server resolves it at start (a pending sign-in
/// system switch, the configured or stored type, else the type that the existing users imply), read anew each time
/// because setup can change it.
/// </summary>
public class SetupAuthenticationTypeReader(ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
{
    public async Task<string> GetAsync(CancellationToken cancellationToken)
    {
        var settings = setupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshotForGlobalScope();
        if (settings.GetPendingSignInSystemSwitchPreviousType() is { } previousType)
            return ServerAuthenticationType.Resolve(previousType);

        if (AuthenticationTypeResolver.ResolveStoredType(settings.GetConfiguredAuthenticationType(), settings.GetResolvedAuthenticationType()) is { } storedType)
            return storedType;

        var users = await setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        return AuthenticationTypeResolver.DeriveType(users);
    }

    public async Task<bool> IsMultiMethodAsync(CancellationToken cancellationToken) =>
        await GetAsync(cancellationToken).ConfigureAwait(false) == ServerAuthenticationType.MultiMethod;
}
