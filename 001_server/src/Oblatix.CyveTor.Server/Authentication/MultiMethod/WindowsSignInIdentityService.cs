namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public class WindowsSignInIdentityService(
    GlobalAppSettings appSettings,
    AuthMethodRegistry authMethodRegistry,
    IAuthenticationSchemeProvider authenticationSchemeProvider,
    UserCache userCache,
    IWindowsUserFinder windowsUserFinder,
    Microsoft.Extensions.Logging.ILogger<WindowsSignInIdentityService> logger) : IWindowsSignInIdentityService
{
    public async Task<WindowsSignInIdentityResult> AuthenticateAsync(HttpContext context)
    {
        if (!OperatingSystem.IsWindows() ||
            !authMethodRegistry.IsOffered("windows", appSettings.GetSnapshot()) ||
            await authenticationSchemeProvider.GetSchemeAsync("Windows").ConfigureAwait(false) == null)
        {
            // The caller gets Unavailable rather than a challenge when any precondition fails.
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Unavailable, null);
        }

        var windowsIdentity = await GetWindowsIdentityAsync(context).ConfigureAwait(false);
        // Missing credentials, a failed authentication or an identity without a SID all yield
        // ChallengeRequired.
        if (windowsIdentity?.User == null)
        {
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.ChallengeRequired, null);
        }

        // The finder method is passed as a delegate, so directory details are fetched only if
        // CreateIdentityAsync asks for them.
        var windowsUser = WindowsUser.Create(windowsIdentity, windowsUserFinder.GetUserDetailsAsync);
        return await CreateIdentityAsync(windowsUser, context).ConfigureAwait(false);
    }

    [SupportedOSPlatform("windows")]
    internal async Task<WindowsSignInIdentityResult> CreateIdentityAsync(
        WindowsUser windowsUser,
        HttpContext context)
    {
        if (userCache.GetMultiMethodUser("windows", windowsUser.UserKey) is { } knownUser)
        {
            // Single throws if the cached user has no matching windows method or more than one.
            var method = knownUser.AuthMethods
                .MustNotBeNull("knownUser.AuthMethods")
                .Single(method => method.MethodType == "windows" && method.ExternalKey == windowsUser.UserKey);
            var boundIdentity = AuthMethodIdentityHelper.FromBoundMethod(
                method,
                method.AccountType != WindowsAccountTypes.Local);
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Succeeded, boundIdentity);
        }

        var username = windowsUser.Username;
        if (!WindowsAccountName.IsQualified(username))
        {
            logger.LogWarning(
                "Windows authentication returned the unsupported account name '{WindowsAccountName}'. Expected DOMAIN\\user.",
                username);
            return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.InvalidIdentity, null);
        }

        var isLocalAccount = WindowsAccountName.IsMachineLocal(username);
        // Local accounts skip the lookup, so their email and name stay null. Domain lookups stop
        // after 10 seconds or when the request is aborted.
        var userDetails = isLocalAccount
            ? null
            : await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(10), context.RequestAborted).ConfigureAwait(false);
        // The final flag is true only for domain accounts, matching the flag used on the
        // bound-user path.
        var identity = new AuthMethodIdentity(
            "windows",
            windowsUser.UserKey,
            username,
            userDetails?.Email,
            userDetails?.Name,
            isLocalAccount ? WindowsAccountTypes.Local : WindowsAccountTypes.Domain,
            !isLocalAccount);

        return new WindowsSignInIdentityResult(WindowsSignInIdentityStatus.Succeeded, identity);
    }

    [SupportedOSPlatform("windows")]
    private static async Task<WindowsIdentity?> GetWindowsIdentityAsync(HttpContext context)
    {
        // Without suitable credentials, the Windows handler is never invoked.
        if (!HasWindowsCredentials(context.Request))
        {
            return null;
        }

        var result = await context
            .AuthenticateAsync("Windows")
            .ConfigureAwait(false);

        // Only an authenticated WindowsIdentity is accepted; any other principal type gives null.
        return result.Principal?.Identity as WindowsIdentity is { IsAuthenticated: true } windowsIdentity
            ? windowsIdentity
            : null;
    }

    private static bool HasWindowsCredentials(HttpRequest request)
    {
        // The scheme match ignores case. A missing header, an unparsable header or another scheme
        // such as Basic returns false.
        return System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var value) &&
               (value.Scheme.EqualsIgnoringCase("Negotiate") ||
                value.Scheme.EqualsIgnoringCase("NTLM"));
    }
}
