/*
 * Turns the caller's Windows account into a multi-method sign-in identity. AuthenticateAsync
 * reports Unavailable unless it runs on Windows, current settings offer the "windows" method and a
 * "Windows" scheme is registered. Without a Negotiate or NTLM header that yields an authenticated
 * WindowsIdentity with a SID, it asks for a challenge. CreateIdentityAsync reuses the bound method
 * of a cached user with the same key. Otherwise it builds a new identity from a qualified account
 * name and looks up directory details only for domain accounts.
 */
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public class WindowsSignInIdentityService : IWindowsSignInIdentityService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IAuthenticationSchemeProvider _authenticationSchemeProvider;
    private readonly UserCache _userCache;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ILogger<WindowsSignInIdentityService> _logger;

    public WindowsSignInIdentityService(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IAuthenticationSchemeProvider authenticationSchemeProvider,
        UserCache userCache,
        IWindowsUserFinder windowsUserFinder,
        ILogger<WindowsSignInIdentityService> logger)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _authenticationSchemeProvider = authenticationSchemeProvider;
        _userCache = userCache;
        _windowsUserFinder = windowsUserFinder;
        _logger = logger;
    }

    public async Task<WindowsSignInIdentityResult> AuthenticateAsync(HttpContext context)
    {
        // `||` short-circuits, so the scheme lookup is awaited only when the platform and settings
        // checks pass.
        if (!OperatingSystem.IsWindows() ||
            !_authMethodRegistry.IsOffered("windows", _appSettings.GetSnapshot()) ||
            await _authenticationSchemeProvider.GetSchemeAsync("Windows").ConfigureAwait(false) is null)
        {
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Unavailable);
        }

        var windowsIdentity = await GetWindowsIdentityAsync(context).ConfigureAwait(false);
        // A missing identity, or one without a SID in User, is treated as no credentials yet, and
        // the endpoint answers that with a challenge.
        if (windowsIdentity?.User is null)
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.ChallengeRequired);

        var windowsUser = WindowsUser.Create(windowsIdentity, _windowsUserFinder.GetUserDetailsAsync);
        return await CreateIdentityAsync(windowsUser, context).ConfigureAwait(false);
    }

    [SupportedOSPlatform("windows")]
    internal async Task<WindowsSignInIdentityResult> CreateIdentityAsync(WindowsUser windowsUser, HttpContext context)
    {
        // A user already bound to this Windows key skips the name check and the directory lookup.
        var knownUser = _userCache.GetMultiMethodUser("windows", windowsUser.UserKey);
        if (knownUser is not null)
        {
            // Single throws unless exactly one bound method matches both type and key, so
            // duplicate bindings surface as an exception.
            var boundMethod = knownUser.AuthMethods.MustNotBeNull().Single(
                x => x.MethodType == "windows" && x.ExternalKey == windowsUser.UserKey);
            var identity = AuthMethodIdentityHelper.FromBoundMethod(
                boundMethod,
                isExternal: boundMethod.AccountType != WindowsAccountTypes.Local);
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Succeeded, identity);
        }

        var username = windowsUser.Username;
        if (!WindowsAccountName.IsQualified(username))
        {
            _logger.LogWarning("Windows authentication returned the unsupported account name '{WindowsAccountName}'. Expected DOMAIN\\user.", username);
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.InvalidIdentity);
        }

        var isMachineLocal = WindowsAccountName.IsMachineLocal(username);
        // Machine-local accounts get no details, which leaves email and name null. Domain lookups
        // wait at most 10 seconds and are cancelled with the request.
        var userDetails = isMachineLocal
            ? null
            : await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(10), context.RequestAborted).ConfigureAwait(false);

        // The account type and the external flag both follow isMachineLocal: local accounts are
        // Local and not external, and all others are Domain and external.
        var newIdentity = new AuthMethodIdentity(
            "windows",
            windowsUser.UserKey,
            username,
            userDetails?.Email,
            userDetails?.Name,
            isMachineLocal ? WindowsAccountTypes.Local : WindowsAccountTypes.Domain,
            isExternal: !isMachineLocal);
        return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Succeeded, newIdentity);
    }

    [SupportedOSPlatform("windows")]
    private static async Task<WindowsIdentity?> GetWindowsIdentityAsync(HttpContext context)
    {
        // Without credentials the handler is not run, and the null result leads the caller to
        // issue a challenge.
        if (!HasWindowsCredentials(context.Request))
            return null;

        var result = await context.AuthenticateAsync("Windows").ConfigureAwait(false);
        // Only an authenticated WindowsIdentity is returned, and any other principal identity
        // yields null.
        return result.Principal?.Identity is WindowsIdentity { IsAuthenticated: true } identity ? identity : null;
    }

    private static bool HasWindowsCredentials(HttpRequest request)
    {
        // A missing or unparsable Authorization header returns false, as does any scheme other
        // than Negotiate or NTLM.
        return AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var authorization) &&
            (authorization.Scheme.EqualsIgnoringCase("Negotiate") || authorization.Scheme.EqualsIgnoringCase("NTLM"));
    }
}
