using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Resolves or creates the <see cref="ServerUser"/> that an authentication method's account
/// signs in as. A user already bound to the identity is returned. Otherwise an active user that
/// owns the identity's email gets the method added when the method links by email, and a new user
/// is created when the method creates users automatically.
/// </summary>
/// <param name="appSettings">The global settings, read as a snapshot when the registry is
/// asked which authentication methods are offered.</param>
/// <param name="authMethodRegistry">The configured authentication methods, to find the provider
/// for the identity's method type and to resolve the methods offered to the caller.</param>
/// <param name="userCache">The user cache, checked for a user already bound to the identity.</param>
/// <param name="userDatabase">The user database, read for all users and saved to when creating a
/// user or adding a method.</param>
/// <param name="userService">The user service, which tells whether the user count is below the
/// license limit; a new user created beyond it is archived.</param>
/// <param name="notificationService">Raises a system notification when an archived user is
/// created.</param>
/// <param name="directoryProfileSyncService">Syncs the directory profile at sign-in and saves
/// users whose method comes from a directory (see <see cref="DirectoryProfileSyncService"/>).</param>
/// <param name="logger">Receives warnings about identities that cannot be resolved.</param>
public class MultiMethodSignInUserResolver(
    GlobalAppSettings appSettings,
    AuthMethodRegistry authMethodRegistry,
    UserCache userCache,
    IUserDatabase userDatabase,
    IUserService userService,
    NotificationService notificationService,
    DirectoryProfileSyncService directoryProfileSyncService,
    ILogger<MultiMethodSignInUserResolver> logger) : IMultiMethodSignInUserResolver
{
    /// <summary>How long the directory lookup may take before the first sign-in is refused.</summary>
    private static readonly TimeSpan DirectoryLookupTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Serializes the find-then-write of resolving a user, so two concurrent sign-ins
    /// do not act on a stale read.</summary>
    private readonly AsyncLock _mutationLock = new();

    /// <inheritdoc />
    public async Task<ServerUser?> ResolveOrCreateAsync(AuthMethodIdentity identity, CancellationToken cancellationToken = default)
    {
        var user = await ResolveCoreAsync(identity, cancellationToken).ConfigureAwait(false);

        return user is null
            ? null
            : await directoryProfileSyncService.SyncAtSignInAsync(user, identity.MethodType, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerUser?> ResolveCoreAsync(AuthMethodIdentity identity, CancellationToken cancellationToken)
    {
        Validate(identity);

        var methodType = identity.MethodType;

        var provider = authMethodRegistry.FindProvider(methodType)
            ?? throw new ArgumentException($"Unknown authentication method type '{methodType}'.", nameof(identity));

        // Only a directory provider that checks account status triggers the lookup.
        // isDirectoryMethod below covers every directory provider, so a directory method without
        // status checks skips the lookup but is still saved through the sync service.
        var directoryProvider = provider is IDirectoryAuthMethodProvider p && p.ChecksAccountStatus ? p : null;

        var isDirectoryMethod = provider is IDirectoryAuthMethodProvider;

        // The method must be offered under the current settings; otherwise nobody signs in with
        // it, even a user already bound to it.
        var method = authMethodRegistry.GetOfferedMethods(appSettings.GetSnapshot()).FirstOrDefault(m => m.Type == identity.MethodType);

        if (method is null)
        {
            return null;
        }

        // A cache hit is returned without the lock and without the user-type check made below.
        var candidate = userCache.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);

        if (candidate is not null)
        {
            return candidate;
        }

        // The lock is taken only after a cache miss, and the users are read again under it. Two
        // concurrent first sign-ins of the same identity then see each other's write, and the
        // second does not create a duplicate user.
        using var _ = await _mutationLock.LockAsync(cancellationToken).ConfigureAwait(false);

        var users = await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

        var boundUser = MultiMethodUserLookup.FindBoundUser(users, identity.MethodType, identity.ExternalKey);

        if (boundUser is not null)
        {
            // An identity bound to a user of another type is refused rather than signed in.
            if (boundUser.UserType != "MultiMethod")
            {
                logger.LogWarning(
                    "Authentication method identity of type '{MethodType}' is attached to user {UserId} of type '{UserType}' instead of a MultiMethod user.",
                    identity.MethodType,
                    boundUser.UserId,
                    boundUser.UserType);

                return null;
            }

            return boundUser;
        }

        var emailOwner = MultiMethodUserLookup.FindProfileEmailOwner(users, identity.Email);

        if (emailOwner is not null)
        {
            // Linking needs an active owner that already has at least one method and none of this
            // type, so a user holds at most one method per type.
            if (method.LinkByEmail
                && identity.CanSupplyProfile
                && emailOwner.ActiveStatus == UserActiveStatus.Active
                && emailOwner.AuthMethods is { Count: > 0 }
                && !emailOwner.AuthMethods.Any(m => m.MethodType == identity.MethodType))
            {
                var directoryMethod = await CreateMethodFromDirectoryAsync(identity, directoryProvider, cancellationToken).ConfigureAwait(false);

                return directoryMethod is null
                    ? null
                    : await AddMethodAsync(emailOwner, directoryMethod.Value.method, directoryMethod.Value.verdict, isDirectoryMethod, cancellationToken).ConfigureAwait(false);
            }

            // The email belongs to a user that cannot be linked; refusing keeps a second user from
            // being created with the same email.
            return null;
        }

        if (!method.AutoCreateUsers)
        {
            return null;
        }

        var createdMethod = await CreateMethodFromDirectoryAsync(identity, directoryProvider, cancellationToken).ConfigureAwait(false);

        return createdMethod is null
            ? null
            : await CreateUserAsync(identity, createdMethod.Value.method, createdMethod.Value.verdict, isDirectoryMethod, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the method for the identity. With a directory provider that checks account status,
    /// the account's profile is read from the directory and stored on the method together with
    /// the directory's verdict; <c>null</c> refuses the sign-in when the directory returns no
    /// profile or status, or cannot be read in time.
    /// </summary>
    private async Task<(ServerUserAuthMethod method, DirectoryAccountVerdict? verdict)?> CreateMethodFromDirectoryAsync(
        AuthMethodIdentity identity,
        IDirectoryAuthMethodProvider? directoryProvider,
        CancellationToken cancellationToken)
    {
        var method = CreateMethod(identity);

        if (directoryProvider is null)
        {
            return (method, null);
        }

        DirectoryAccountLookup? lookup;

        try
        {
            using var lookupCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            lookupCancellation.CancelAfter(DirectoryLookupTimeout);

            // WaitAsync uses the same token, so the timeout applies even if FindAsync ignores its
            // token.
            lookup = await directoryProvider.FindAsync(method, lookupCancellation.Token)
                .WaitAsync(lookupCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate. A timeout of the linked
            // source, or any other failure, is logged and refuses the sign-in.
            logger.LogWarning(
                exception,
                "The {MethodType} account '{ExternalKey}' could not be read from the directory; its first sign-in is refused.",
                identity.MethodType,
                identity.ExternalKey);

            return null;
        }

        // Both the profile and the verdict are required; either one missing refuses the first
        // sign-in.
        if (lookup?.Profile is not { } profile || lookup.Verdict is not { } verdict)
        {
            logger.LogWarning(
                "The directory did not return the {MethodType} account '{ExternalKey}' with its status (status {AccountStatus}, reason {AccountStatusReason}, error {SyncError}); its first sign-in is refused.",
                identity.MethodType,
                identity.ExternalKey,
                lookup?.Verdict?.Status,
                lookup?.Verdict?.Reason,
                lookup?.SyncError);

            return null;
        }

        // The directory profile replaces the identity's values. The email is normalized the same
        // way as in CreateMethod.
        return (method with
        {
            Username = profile.Username,
            Email = MultiMethodUserLookup.NormalizeEmailForStorage(profile.Email),
            Name = profile.Name,
            AccountType = profile.AccountType,
        }, verdict);
    }

    /// <summary>Adds a newly identified method to an existing user.</summary>
    private async Task<ServerUser> AddMethodAsync(
        ServerUser user,
        ServerUserAuthMethod method,
        DirectoryAccountVerdict? verdict,
        bool isDirectoryMethod,
        CancellationToken cancellationToken)
    {
        // The caller checked that AuthMethods has at least one entry.
        var updated = user with
        {
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>([.. user.AuthMethods.MustNotBeNull("user.AuthMethods"), method], null),
        };

        return isDirectoryMethod
            ? await directoryProfileSyncService.SaveDirectorySelectionAsync(updated, method, verdict, cancellationToken).ConfigureAwait(false)
            : await userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerUser?> CreateUserAsync(
        AuthMethodIdentity identity,
        ServerUserAuthMethod method,
        DirectoryAccountVerdict? verdict,
        bool isDirectoryMethod,
        CancellationToken cancellationToken)
    {
        // Example: without CanSupplyProfile, all names are null, the email is null and the name is
        // "". For "password", the email is kept but the name is "". For any other type, the name
        // is the method's name, or "".
        var methodName = identity.CanSupplyProfile ? identity.MethodType : null;
        var normalizedMethodName = methodName == "password" ? null : methodName;
        var email = methodName is null ? null : method.Email;
        var name = normalizedMethodName is null ? "" : method.Name ?? "";

        var user = ServerUser.CreateNewMultiMethod(name, method, email, normalizedMethodName, methodName);

        // At or over the license limit, the user is still created and saved, but archived.
        if (!await userService.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            user = user.Archive();
        }

        user = isDirectoryMethod
            ? await directoryProfileSyncService.SaveDirectorySelectionAsync(user with { Name = "", Email = null }, method, verdict, cancellationToken).ConfigureAwait(false)
            : await userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

        // This checks the saved user, whose UserId the notification key uses.
        if (user.ActiveStatus == UserActiveStatus.Archived)
        {
            await NotifyArchivedUserCreatedAsync(user).ConfigureAwait(false);
        }

        return user;
    }

    private Task NotifyArchivedUserCreatedAsync(ServerUser user)
    {
        // One key per user id, so each archived user gets its own notification.
        var cacheKeyPart = $"Cyvetor\\ArchivedUserCreated\\{user.UserId}";
        var notification = CreateNotification.System(
            cacheKeyPart,
            NotificationType.Info,
            null,
            "notifications.archivedUserCreated",
            new Dictionary<string, string>
            {
                { "[username]", user.DisplayName },
            }.AsReadOnly());

        // The user is already saved, so the notification is not tied to the sign-in's
        // cancellation.
        return notificationService.CreateAsync(notification, CancellationToken.None);
    }

    private static ServerUserAuthMethod CreateMethod(AuthMethodIdentity identity)
    {
        return new ServerUserAuthMethod(
            identity.MethodType,
            identity.Username,
            identity.ExternalKey,
            MultiMethodUserLookup.NormalizeEmailForStorage(identity.Email),
            identity.Name,
            identity.AccountType,
            null,
            null,
            null,
            AuthMethodFactory.CreateSecurityStamp());
    }

    private static void Validate(AuthMethodIdentity identity)
    {
        // The email is not required here; only the type, key and username are.
        if (string.IsNullOrWhiteSpace(identity.MethodType)
            || string.IsNullOrWhiteSpace(identity.ExternalKey)
            || string.IsNullOrWhiteSpace(identity.Username))
        {
            throw new ArgumentException("Authentication method identity is invalid.", nameof(identity));
        }
    }
}
