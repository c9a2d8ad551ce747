/*
 * Middleware that resolves the request's user through RequestUserHelper and runs the rest of the
 * pipeline inside a user context scope for that user. Identities that no longer resolve are
 * challenged, disabled users get a 403, and unauthorized or not-found errors become a 401 with a
 * short text body. A diagnostics setting, tracked through an app-settings subscription, decides
 * whether the resolved user is echoed in a response header.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Security.Authentication;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.Users;

public class UserMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ServerStartupArguments _startupArguments;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

    /// <summary>
    /// Written by the settings subscription and read on every request.
    /// </summary>
    private bool _returnUserInResponse;

    public UserMiddleware(
        RequestDelegate next,
        ServerStartupArguments startupArguments,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        GlobalAppSettings appSettings)
    {
        _next = next;
        _startupArguments = startupArguments;
        _appSettingsSnapshot = appSettingsSnapshot;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;

        appSettings.Subscribe(OnAppSettingsChanged);
        // The current global snapshot is applied at construction, and again on each later change.
        OnAppSettingsChanged(appSettings.GetSnapshotForGlobalScope());
    }

    /// <summary>
    /// RequestUserHelper and the context factories come in as Invoke parameters, so they are
    /// resolved from the request's services on each call rather than held by this middleware.
    /// </summary>
    public async Task Invoke(
        HttpContext context,
        RequestUserHelper requestUserHelper,
        Oblatix.CyveTor.Server.Security.UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory)
    {
        try
        {
            var resolution = await requestUserHelper.GetOrCreateUserAsync(context);
            if (resolution.NoLongerResolves)
            {
                // Valid credentials whose provider identity no longer maps to a local user (disabled
                // or deleted externally, or no longer mapped). No local account exists to put into
                // request context, so redirect rather than authenticate against the last bound local user.
                await context.ChallengeAsync(
                    new AuthenticationProperties(new Dictionary<string, string?>()
                    {
                        [".error"] = "invalid_token",
                    }));
                return;
            }
            var resolvedUser = resolution.RequestUser;
            var user = resolvedUser?.User;
            // The header is skipped once the response has started, because headers can no longer
            // be changed at that point.
            if (resolvedUser != null && _returnUserInResponse && !context.Response.HasStarted)
            {
                context.Response.Headers.Append("CyveTor-Auth-User", AuthUserHeader.GetValue(resolvedUser, context.User));
            }

            // Disabled users are stopped here with a 403 before any user context is built;
            // archived users continue.
            if (user?.ActiveStatus == UserActiveStatus.Disabled)
            {
                context.Response.StatusCode = 403; // Forbidden
                await context.Response.WriteAsync("User not active");
                return;
            }
            // Anonymous requests run without a scope; otherwise the scope is disposed once the
            // downstream pipeline finishes.
            using (resolvedUser != null
                ? userContextScopeFactory.Create(await userContextFactory.CreateAsync(resolvedUser))
                : null)
            {
                await _next(context);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or UserNotFoundException)
        {
            // This catch covers the machine-account rejection thrown by RequestUserHelper; both
            // exception types get 401 and differ only in body text.
            ApplicationLog.WriteError(e);
            context.Response.StatusCode = e is UnauthorizedAccessException
                ? StatusCodes.Status401Unauthorized
                : StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync(e is UnauthorizedAccessException ? "Unauthorized" : "User not found");
        }
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        _returnUserInResponse = snapshot.Get<bool>("diagnostics.returnUserInHttpResponse");
    }
}
