/*
 * Works out the server's effective authentication type once and stores it in the shared write-once
 * EffectiveAuthenticationType. The sources are checked in order: a pending sign-in system switch,
 * then the stored configured and resolved types, and only if both are empty the user list. A
 * derived type is committed to global settings as the resolved type, so on the next start
 * ResolveStoredType returns it without querying users. InitializeAsync must run only once per
 * process, because a second Set throws.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication;

public class AuthenticationTypeResolver(
    GlobalAppSettings appSettings,
    IUserDatabase userDatabase,
    EffectiveAuthenticationType effectiveAuthenticationType)
{
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var authenticationType = await ResolveAsync(cancellationToken).ConfigureAwait(false);
        // Set throws if a value is already present, so a repeated InitializeAsync fails here after
        // doing the resolution work.
        effectiveAuthenticationType.Set(authenticationType);
    }

    private async Task<string> ResolveAsync(CancellationToken cancellationToken)
    {
        var snapshot = appSettings.GetSnapshotForGlobalScope();

        // A pending sign-in system switch takes precedence.
        if (snapshot.GetPendingSignInSystemSwitchPreviousType() is { } switchPreviousType)
            return ServerAuthenticationType.Resolve(switchPreviousType);

        if (ResolveStoredType(snapshot.GetConfiguredAuthenticationType(), snapshot.GetResolvedAuthenticationType()) is { } storedType)
            return storedType;

        // This point is reached only when neither a configured nor a resolved type is stored.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        var derivedType = DeriveType(users);
        // The updater is disposed at the end of the method, after the commit.
        using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetResolvedAuthenticationType(derivedType);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return derivedType;
    }

    // A resolved "MultiMethod" type takes precedence over the configured type.
    public static string? ResolveStoredType(string? configuredType, string? resolvedType)
    {
        if (string.Equals(resolvedType, ServerAuthenticationType.MultiMethod, StringComparison.OrdinalIgnoreCase))
            return ServerAuthenticationType.MultiMethod;

        // The configured type wins over the resolved one unless the resolved type is MultiMethod.
        // For example, configured "Windows" with resolved "MultiMethod" gives MultiMethod, while
        // configured null with resolved "CyveTor" gives Resolve("CyveTor").
        var type = configuredType ?? resolvedType;
        return type is null ? null : ServerAuthenticationType.Resolve(type);
    }

    public static string DeriveType(IEnumerable<ServerUser> users)
    {
        // Any single user of type Windows or CyveTor keeps Default. An empty user list has no such
        // user, so it yields MultiMethod.
        var hasLegacyUser = users.Any(a => a.UserType is ServerAuthenticationType.Windows or ServerAuthenticationType.CyveTor);
        return hasLegacyUser ? ServerAuthenticationType.Default : ServerAuthenticationType.MultiMethod;
    }
}
