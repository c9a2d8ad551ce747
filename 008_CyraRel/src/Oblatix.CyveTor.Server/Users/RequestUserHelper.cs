/*
 * Works out which server user a request acts as, creating one on first sight for CyveTor or
 * Windows identities. A user already stored in HttpContext.Items wins first, then a Test-User
 * header in test mode. Next come MultiMethod claims, resolved either as an API token or as a
 * registered sign-in method bound to a cached user. Otherwise a CyveTor claims identity or a
 * Windows identity is looked up in the user cache or fetched or created through the user service.
 * The result is a resolved user, anonymous, or a sign-in that no longer resolves, so a stale
 * session can be told apart from no session.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users {
    /// <summary>
    /// Find user for this request or create new one
    /// </summary>
    public class RequestUserHelper {
        private readonly ServerStartupArguments _startupArguments;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly UserCache _userCache;
        private readonly IUserService _userService;
        private readonly NotificationService _notificationService;
        private readonly GlobalAppSettings _appSettings;
        /// <summary>
        /// Optional and lazy. When it is absent, MultiMethod method requests resolve as anonymous
        /// rather than stale.
        /// </summary>
        private readonly Lazy<AuthMethodRegistry>? _authMethodRegistry;
        /// <summary>
        /// Optional and lazy. When it is absent, token requests resolve as anonymous.
        /// </summary>
        private readonly Lazy<ApiTokenAuthenticator>? _apiTokenAuthenticator;
        private readonly ILogger<RequestUserHelper> _logger;

        // null = not yet read; the setting is read once rather than on every request.
        private bool? _allowMachineAccounts;

        public RequestUserHelper(ServerStartupArguments startupArguments, IGlobalAppSettingsSnapshot appSettingsSnapshot, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IWindowsUserFinder windowsUserFinder, UserCache userCache, IUserService userService, NotificationService notificationService, GlobalAppSettings appSettings, ILogger<RequestUserHelper> logger, Lazy<AuthMethodRegistry>? authMethodRegistry = null, Lazy<ApiTokenAuthenticator>? apiTokenAuthenticator = null) {
            _startupArguments = startupArguments;
            _appSettingsSnapshot = appSettingsSnapshot;
            _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
            _windowsUserFinder = windowsUserFinder;
            _userCache = userCache;
            _userService = userService;
            _notificationService = notificationService;
            _appSettings = appSettings;
            _authMethodRegistry = authMethodRegistry;
            _apiTokenAuthenticator = apiTokenAuthenticator;
            _logger = logger;
        }

        public async Task<RequestUserResolution> GetOrCreateUserAsync(HttpContext context) {
            using var _ = Profiler.Task("GetOrCreateUser");
            // A value stored under "User" ends resolution. A value that is not a ServerUser
            // becomes null through the "as" cast and is treated as anonymous.
            if(context.Items.TryGetValue("User", out var valueItem)) {
                var contextValue = valueItem as ServerUser;
                _logger.LogDebug("User found in HttpContext: {username}", contextValue?.UserKey);
                // Cached on the context: the null result is deliberate (anonymous), the
                // identity is not checked again within the request.
                return contextValue is null ? RequestUserResolution.Anonymous : RequestUserResolution.Resolved(new(contextValue));
            }

            IUserSource? userSource = null;
            if(_startupArguments.TestMode) {
                // If the header yields no user source, normal resolution continues as if test mode
                // were off.
                userSource = TestUser.CreateFromWebRequestHeaderValue((string?)context.Request.Headers["Test-User"]);
            }

            // A test user takes precedence over MultiMethod. The MultiMethod path returns its own
            // result and never falls through to the cache lookup below.
            if(userSource is null && context.User.Identity?.IsAuthenticated == true && _effectiveAuthenticationTypeReader.Value == "MultiMethod") {
                return await GetMultiMethodUserAsync(context.User, context.RequestAborted).ConfigureAwait(false);
            }

            // The ??= keeps the test user when one was found.
            userSource ??= GetUserSourceFromIdentity(context.User.Identity, _windowsUserFinder);
            if(userSource is null) {
                return RequestUserResolution.Anonymous;
            }

            // The cache is checked first, and only a miss reaches the user service.
            var user = _userCache.GetByUserKey(userSource.UserKey);
            if(user is null) {
                // The request's abort token is not passed, so a client disconnecting does not cut
                // user creation short.
                var getOrCreateUserResult = await _userService.GetOrCreateUserAsync(userSource, CancellationToken.None);
                user = getOrCreateUserResult.ServerUser;
                if(!getOrCreateUserResult.ExistingUserFound) {
                    // A newly created user may share a username with an existing one, so
                    // duplicates are renamed immediately.
                    await _userService.RenameDuplicateUsernamesAsync(CancellationToken.None);
                    // A new Windows user that comes back archived raises an informational system
                    // notification naming the user. Its identifier embeds the user id.
                    if(getOrCreateUserResult.ServerUser.ActiveStatus == UserActiveStatus.Archived && userSource.UserType == "Windows") {
                        var parameters = new ReadOnlyDictionary<string, string>(new Dictionary<string, string> {
                            { "[username]", getOrCreateUserResult.ServerUser.Username.MustNotBeNull() }
                        });
                        await _notificationService.CreateAsync(CreateNotification.System($"Cyvetor\\ArchivedUserCreated\\{getOrCreateUserResult.ServerUser.UserId}", NotificationType.Info, null, "notifications.archivedUserCreated", parameters), CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }

            return RequestUserResolution.Resolved(new(user));
        }

        async Task<RequestUserResolution> GetMultiMethodUserAsync(ClaimsPrincipal principal, CancellationToken cancellationToken) {
            // Missing method or key claims mean anonymous, not stale.
            var identity = principal.GetMultiMethodIdentity();
            if(identity is null) {
                _logger.LogDebug("A MultiMethod principal is missing the {MethodClaim} or {KeyClaim} claim.", "auth_method", "auth_key");
                return RequestUserResolution.Anonymous;
            }

            // Token identities go straight to the token store, whether or not the registry offers
            // a "token" method.
            if(identity.MethodType == "token") {
                return await GetApiTokenUserAsync(identity.ExternalKey, cancellationToken).ConfigureAwait(false);
            }

            // Without a registry, method sign-ins cannot be checked and the request is treated as
            // anonymous.
            if(_authMethodRegistry is null) {
                return RequestUserResolution.Anonymous;
            }

            // If current settings no longer offer the method, the existing sign-in is reported as
            // no longer resolving.
            if(!_authMethodRegistry.Value.IsOffered(identity.MethodType, _appSettings.GetSnapshot())) {
                return RequestUserResolution.IdentityNoLongerResolves;
            }

            // Looked up by the method's own identifier, never by the account identifier in
            // the token, so a method cannot impersonate another signing scheme's account.
            var user = _userCache.GetMultiMethodUser(identity.MethodType, identity.ExternalKey);
            // The cached user must also carry the key in the "sub" claim. If the method key now
            // belongs to a different user than the one signed in, the sign-in is stale.
            if(user is null || user.UserKey != principal.GetClaim("sub")) {
                return RequestUserResolution.IdentityNoLongerResolves;
            }

            // The user must still have this method bound, and the bound method is returned
            // alongside the user.
            var authMethod = MultiMethodUserLookup.FindBoundMethod(user, identity.MethodType, identity.ExternalKey);
            return authMethod is null ? RequestUserResolution.IdentityNoLongerResolves : RequestUserResolution.Resolved(new(user, authMethod));
        }

        // Resolved from the store rather than from the claims.
        async Task<RequestUserResolution> GetApiTokenUserAsync(string tokenId, CancellationToken cancellationToken) {
            if(_apiTokenAuthenticator is null) {
                return RequestUserResolution.Anonymous;
            }
            var user = await _apiTokenAuthenticator.Value.ResolveUserAsync(tokenId, cancellationToken).ConfigureAwait(false);
            // A token id that maps to no user is stale, unlike a missing authenticator, which is
            // anonymous.
            return user is null ? RequestUserResolution.IdentityNoLongerResolves : RequestUserResolution.Resolved(new(user));
        }

        IUserSource? GetUserSourceFromIdentity(IIdentity? identity, IWindowsUserFinder windowsUserFinder) {
            // A null or unauthenticated identity gives no user source, so the caller returns
            // anonymous.
            if(identity?.IsAuthenticated != true) {
                return null;
            }

            var type = _effectiveAuthenticationTypeReader.Value;
            // Any other type is taken as Windows authentication, and the identity is cast to
            // WindowsIdentity below.
            if(type == "CyveTor") {
                return CyveTorUser.Create((ClaimsIdentity)identity);
            }

            // The Windows authentication schemes depend on Windows APIs, so fail with a clear reason.
            if(!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                throw new InvalidOperationException($"Authentication type '{type}' is supported only on Windows");
            }

            _allowMachineAccounts ??= _appSettingsSnapshot.Get<bool>("web.authentication.allowMachineAccounts");

            // Windows machine account names end in "$", for example HOST01$. They are rejected
            // unless the setting read true.
            if(_allowMachineAccounts != true && ((WindowsIdentity)identity).Name.EndsWith("$")) {
                throw new UnauthorizedAccessException($"Machine account '{((WindowsIdentity)identity).Name}' not allowed");
            }

            // The finder's GetUserDetailsAsync is passed as a delegate rather than called here.
            return WindowsUser.Create((WindowsIdentity)identity, windowsUserFinder.GetUserDetailsAsync);
        }
    }
}
