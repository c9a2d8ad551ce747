/*
 * Maps the identity on an incoming HTTP request to a server user account and reports whether the
 * request is anonymous, resolved, or carries an identity that no longer maps to a live user.
 * GetOrCreateUserAsync is the entry point, and it checks sources in a fixed order: a user already
 * stored in HttpContext.Items, then a test-mode header, then the MultiMethod claims path, and
 * finally a user source built from the CyveTor or Windows identity. On that last route the user
 * comes from the user cache, or on a miss is found or created through the user service. Creating a
 * user can also rename duplicate usernames and raise a notification. The MultiMethod and API-token
 * paths never create accounts; they only look up ones that already exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Represents a request-bound user and the auth method the request signed in with.
/// </summary>
public sealed record ResolvedRequestUser(ServerUser User, ServerUserAuthMethod? SignedInAuthMethod = null);

/// <summary>
/// Outcome of resolving the request identity to a user account.
/// </summary>
/// <param name="RequestUser">The resolved user; <c>null</c> for an anonymous request.</param>
/// <param name="NoLongerResolves">The request carried an identity that no longer maps to a live user.</param>
public sealed record RequestUserResolution(ResolvedRequestUser? RequestUser, bool NoLongerResolves = false)
{
    /// <summary>
    /// Resolution for a request with no identity of its own (anonymous, or a sign-in request).
    /// </summary>
    public static RequestUserResolution Anonymous { get; } = new(RequestUser: null);

    /// <summary>
    /// Resolution for a request whose identity no longer resolves to a live user.
    /// </summary>
    public static RequestUserResolution IdentityNoLongerResolves { get; } = new(RequestUser: null, NoLongerResolves: true);

    /// <summary>
    /// Resolution for a request whose identity resolved to <paramref name="requestUser"/>.
    /// </summary>
    public static RequestUserResolution Resolved(ResolvedRequestUser requestUser) =>
        new(requestUser, NoLongerResolves: false);
}

public class RequestUserHelper
{
    private readonly ServerStartupArguments _startupArguments;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly UserCache _userCache;
    private readonly IUserService _userService;
    private readonly NotificationService _notificationService;
    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Optional; when not supplied, MultiMethod sign-ins other than API tokens resolve as
    /// anonymous.
    /// </summary>
    private readonly Lazy<AuthMethodRegistry> _authMethodRegistry;
    /// <summary>
    /// Optional; when not supplied, API-token sign-ins resolve as anonymous.
    /// </summary>
    private readonly Lazy<ApiTokenAuthenticator> _apiTokenAuthenticator;
    private readonly ILogger<RequestUserHelper> _logger;
    /// <summary>
    /// Null until the first Windows identity is checked; the setting is then read once and kept for
    /// the life of this instance, so later changes to it are not seen here.
    /// </summary>
    private bool? _allowMachineAccounts;

    public RequestUserHelper(
        ServerStartupArguments startupArguments,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        IWindowsUserFinder windowsUserFinder,
        UserCache userCache,
        IUserService userService,
        NotificationService notificationService,
        GlobalAppSettings appSettings,
        ILogger<RequestUserHelper> logger,
        Lazy<AuthMethodRegistry>? authMethodRegistry = null,
        Lazy<ApiTokenAuthenticator>? apiTokenAuthenticator = null)
    {
        _startupArguments = startupArguments;
        _appSettingsSnapshot = appSettingsSnapshot;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _windowsUserFinder = windowsUserFinder;
        _userCache = userCache;
        _userService = userService;
        _notificationService = notificationService;
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry!;
        _apiTokenAuthenticator = apiTokenAuthenticator!;
        _logger = logger;
    }


    public async Task<RequestUserResolution> GetOrCreateUserAsync(HttpContext context)
    {
        using var _ = Profiler.Task("GetOrCreateUser");

        // First of all - if there is User in HttpContext, it wins.
        // Otherwise, we need to load the user.
        if (context.Items.TryGetValue("User", out var userFromContext))
        {
            // An item that is present but is not a ServerUser gives an anonymous result, and the
            // other sources are not tried.
            var user = userFromContext as ServerUser;
            _logger.LogDebug("User found in HttpContext: {username}", user?.UserKey);
            return user == null
                ? RequestUserResolution.Anonymous
                : RequestUserResolution.Resolved(new ResolvedRequestUser(user));
        }

        IUserSource? userSource = null;

        // In test mode a Test-User header can supply the user source; if it produces none,
        // resolution falls through to the real request identity.
        if (_startupArguments.TestMode)
            userSource = TestUser.CreateFromWebRequestHeaderValue(context.Request.Headers["Test-User"]);

        if (userSource == null)
        {
            // MultiMethod sign-ins return here and skip the cache-or-create path below, so they
            // only ever resolve to accounts that already exist.
            if (context.User.Identity?.IsAuthenticated == true && _effectiveAuthenticationTypeReader.Value == "MultiMethod")
            {
                var resolution = await GetMultiMethodUserAsync(context.User, context.RequestAborted).ConfigureAwait(false);
                return resolution;
            }
        }

        // Without a test user this is reached only when the identity is unauthenticated or the
        // effective type is not MultiMethod; an unauthenticated identity gives null and so an
        // anonymous result.
        userSource ??= GetUserSourceFromIdentity(context.User.Identity, _windowsUserFinder);
        if (userSource == null)
            return RequestUserResolution.Anonymous;

        var cachedUser = _userCache.GetByUserKey(userSource.UserKey);
        var serverUser = cachedUser;
        if (serverUser == null)
        {
            // Cache miss: the user service finds or creates the account, and passing
            // CancellationToken.None means a client disconnect does not cancel the creation.
            var getOrCreateUserResult = await _userService.GetOrCreateUserAsync(
                userSource,
                CancellationToken.None);
            serverUser = getOrCreateUserResult.ServerUser;
            if (!getOrCreateUserResult.ExistingUserFound)
            {
                // Duplicate usernames are renamed only when a new account has just been created.
                await _userService.RenameDuplicateUsernamesAsync(CancellationToken.None);

                // A newly created Windows user that starts out archived raises an info
                // notification; its key embeds the new user id and its text receives the username.
                if (getOrCreateUserResult.ServerUser.ActiveStatus == UserActiveStatus.Archived
                    && userSource.UserType == "Windows")
                {
                    await _notificationService.CreateAsync(
                        CreateNotification.System(
                            $@"Cyvetor\ArchivedUserCreated\{getOrCreateUserResult.ServerUser.UserId}",
                            NotificationType.Info,
                            null,
                            @"notifications.archivedUserCreated",
                            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
                            {
                                {"[username]", getOrCreateUserResult.ServerUser.Username.MustNotBeNull()},
                            })),
                        CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }

        // serverUser holds either the cached user or the user the service returned.
        return RequestUserResolution.Resolved(new ResolvedRequestUser(serverUser!));
    }

    private async Task<RequestUserResolution> GetMultiMethodUserAsync(
        System.Security.Claims.ClaimsPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Read only from claims in memory; no Windows lookup or external identity-provider work happens per request
        var identity = principal.GetMultiMethodIdentity();
        if (identity == null)
        {
            _logger.LogDebug("A MultiMethod principal is missing the {MethodClaim} or {KeyClaim} claim.", "auth_method", "auth_key");
            return RequestUserResolution.Anonymous;
        }

        // A MethodType of "token" sends ExternalKey to the API-token authenticator as the token
        // id, bypassing the auth method registry check.
        if (identity.MethodType == "token")
        {
            var apiTokenResolution = await GetApiTokenUserAsync(identity.ExternalKey, cancellationToken).ConfigureAwait(false);
            return apiTokenResolution;
        }

        if (_authMethodRegistry == null)
            return RequestUserResolution.Anonymous;
        // A method that is switched off in the current settings snapshot makes existing sessions
        // for it stop resolving, instead of falling back to anonymous.
        if (!_authMethodRegistry.Value.IsOffered(identity.MethodType, _appSettings.GetSnapshot()))
            return RequestUserResolution.IdentityNoLongerResolves;

        var user = _userCache.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);
        // The cached account for this method and external key must also be the account named by
        // the sub claim; if that binding now belongs to another user, the request no longer
        // resolves.
        if (user == null || user.UserKey != principal.GetClaim("sub"))
            return RequestUserResolution.IdentityNoLongerResolves;

        // The binding must still be present on the user, and the method found here is returned as
        // the signed-in method.
        var method = MultiMethodUserLookup.FindBoundMethod(user, identity.MethodType, identity.ExternalKey);
        return method == null
            ? RequestUserResolution.IdentityNoLongerResolves
            : RequestUserResolution.Resolved(new ResolvedRequestUser(user, method));
    }

    private async Task<RequestUserResolution> GetApiTokenUserAsync(
        string tokenId,
        CancellationToken cancellationToken)
    {
        if (_apiTokenAuthenticator == null)
            return RequestUserResolution.Anonymous;

        // A present authenticator that cannot map the token to a user yields
        // IdentityNoLongerResolves, whereas a missing authenticator yields Anonymous.
        var user = await _apiTokenAuthenticator.Value.ResolveUserAsync(tokenId, cancellationToken).ConfigureAwait(false);
        return user == null
            ? RequestUserResolution.IdentityNoLongerResolves
            : RequestUserResolution.Resolved(new ResolvedRequestUser(user));
    }

    private IUserSource? GetUserSourceFromIdentity(
        System.Security.Principal.IIdentity? identity,
        IWindowsUserFinder windowsUserFinder)
    {
        if (identity?.IsAuthenticated != true)
            return null;

        var authenticationType = _effectiveAuthenticationTypeReader.Value;
        // CyveTor authentication expects a ClaimsIdentity; every other authenticated type is
        // handled below as a Windows identity.
        if (authenticationType == @"CyveTor")
            return CyveTorUser.Create((System.Security.Claims.ClaimsIdentity)identity);

        // Every type other than CyveTor goes down the Windows path, which throws when not running
        // on Windows.
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException($"Authentication type '{authenticationType}' is supported only on Windows");

        _allowMachineAccounts ??= _appSettingsSnapshot.Get<bool>("web.authentication.allowMachineAccounts");
        // Machine account names end in "$", e.g. "DOMAIN\HOST01$"; unless the setting allows them,
        // they are rejected with UnauthorizedAccessException, which UserMiddleware turns into a
        // 401.
        if (!_allowMachineAccounts.Value && ((System.Security.Principal.WindowsIdentity)identity).Name.EndsWith("$"))
            throw new UnauthorizedAccessException($"Machine account '{((System.Security.Principal.WindowsIdentity)identity).Name}' not allowed");

        // The finder's GetUserDetailsAsync is passed as a delegate rather than called here.
        return WindowsUser.Create(
            (System.Security.Principal.WindowsIdentity)identity,
            windowsUserFinder.GetUserDetailsAsync);
    }
}
