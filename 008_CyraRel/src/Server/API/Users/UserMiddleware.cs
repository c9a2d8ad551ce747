/*
 * Resolves the request's user before the rest of the pipeline runs, then runs that pipeline inside
 * a user context scope built for that user. A token that no longer resolves triggers an
 * authentication challenge, a disabled user gets 403, and unauthorized or missing users are logged
 * and answered with 401. A diagnostics setting, kept current through a settings subscription,
 * controls whether a user header is added to responses.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Users;

public class UserMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ServerStartupArguments _startupArguments;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

    /// <summary>
    /// Updated by the settings callback and read on each request.
    /// </summary>
    private bool _returnUserInResponse;

    public UserMiddleware(RequestDelegate next,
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
        // Sets the flag from the current global snapshot so it holds a value before the first
        // request.
        OnAppSettingsChanged(appSettings.GetSnapshotForGlobalScope());
    }

    public async Task Invoke(HttpContext context, RequestUserHelper requestUserHelper, UserContextFactory userContextFactory, IUserContextScopeFactory userContextScopeFactory)
    {
        try
        {
            var result = await requestUserHelper.GetOrCreateUserAsync(context);
            if (result.NoLongerResolves)
            {
                // The .error property passes invalid_token to the challenge, and the pipeline is
                // not continued.
                await context.ChallengeAsync(new AuthenticationProperties(new Dictionary<string, string?>
                {
                    [".error"] = "invalid_token"
                }));
                return;
            }

            var requestUser = result.RequestUser;
            var user = requestUser?.User;

            // The header is skipped once the response has started, because headers can no longer
            // be changed then.
            if (requestUser != null && _returnUserInResponse && !context.Response.HasStarted)
            {
                context.Response.Headers.Append("CyveTor-Auth-User", AuthUserHeader.GetValue(requestUser, context.User));
            }

            if (user?.ActiveStatus == ServerUserActiveStatus.Disabled)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync("User not active");
                return;
            }

            // With no resolved user, the using statement gets null, so the pipeline runs without a
            // scope; otherwise the scope is disposed after the pipeline finishes.
            using (requestUser is not null ? userContextScopeFactory.Create(await userContextFactory.CreateAsync(requestUser)) : null)
                await _next.Invoke(context);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or UserNotFoundException)
        {
            ApplicationLog.WriteError(ex);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync(ex is UnauthorizedAccessException ? "Unauthorized" : "User not found");
        }
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
    {
        _returnUserInResponse = appSettings.Get<bool>("diagnostics.returnUserInHttpResponse");
    }
}
