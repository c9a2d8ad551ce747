/*
 * Handles the OpenID Connect events of the Entra scheme once Microsoft redirects back. A denied
 * sign-in is logged when the message arrives, and AccessDenied sends the user back to the sign-in
 * page without the failure flag. Any other remote failure is logged and sent back with it. A
 * received ticket is checked against the configured tenant, turned into an identity and signed in
 * through the multi-method sign-in service. Each handler takes over the response, and the return
 * URL travels in the authentication properties that EntraSignInEndpointHandler sets.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// The events of the Entra sign-in exchange: turning the verified identity into a sign-in,
/// refusing the callback of another tenant, handling a denied sign-in, and redirecting back into
/// the sign-in page.
/// </summary>
internal class EntraOpenIdConnectEvents : OpenIdConnectEvents
{
    /// <summary>The authentication property carrying the sign-in page's return URL.</summary>
    public const string ReturnUrlItem = "returnUrl";

    private const string AccessDeniedError = "access_denied";

    private readonly IMultiMethodSignInService _signInService;
    private readonly EntraSignInIdentityService _identityService;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<EntraOpenIdConnectEvents> _logger;
    
    public EntraOpenIdConnectEvents(
        IMultiMethodSignInService signInService,
        EntraSignInIdentityService identityService,
        GlobalAppSettings appSettings,
        ILogger<EntraOpenIdConnectEvents> logger)
    {
        _signInService = signInService;
        _identityService = identityService;
        _appSettings = appSettings;
        _logger = logger;
    }

    public override Task MessageReceived(MessageReceivedContext context)
    {
        // Only logged here; the redirect is done by AccessDenied or RemoteFailure.
        if (context.ProtocolMessage.Error == AccessDeniedError)
        {
            _logger.LogWarning("Entra sign-in was denied at Microsoft: {ErrorDescription}",
                context.ProtocolMessage.ErrorDescription);
        }
        return Task.CompletedTask;
    }

    public override Task AccessDenied(global::Microsoft.AspNetCore.Authentication.AccessDeniedContext context)
    {
        // Takes over the response, so the handler's own denied handling does not run and the
        // redirect below is the whole response; a denial is not reported as a failure.
        context.HandleResponse();
        SignInRedirectHelper.RedirectToSignIn(context.HttpContext, GetReturnUrl(context.Properties),
            failed: false);
        return Task.CompletedTask;
    }

    public override Task RemoteFailure(RemoteFailureContext context)
    {
        _logger.LogWarning(context.Failure, "Entra sign-in failed.");

        context.HandleResponse();
        SignInRedirectHelper.RedirectToSignIn(context.HttpContext, GetReturnUrl(context.Properties),
            failed: true);
        return Task.CompletedTask;
    }

    public override async Task TicketReceived(TicketReceivedContext context)
    {
        // Handled first, so the handler does not sign the principal into the cookie scheme itself;
        // every path below writes its own redirect and signs in only through the sign-in service.
        context.HandleResponse();

        var returnUrl = GetReturnUrl(context.Properties);

        // Only a principal of the configured tenant is accepted.
        var configuration = _appSettings.GetSnapshot().GetEntraConfiguration();
        // The tenant comes from the current snapshot, so a changed setting applies to the next
        // callback.
        if (!EntraTenantValidator.IsValid(context.Principal, configuration?.TenantId, _logger))
        {
            SignInRedirectHelper.RedirectToSignIn(context.HttpContext, returnUrl, failed: true);
            return;
        }

        var identity = _identityService.CreateIdentity(context.Principal);
        // A null identity or a null user from the sign-in service both end in the failed redirect.
        var serverUser = identity == null
            ? null
            : await _signInService.SignInAsync(identity, context.HttpContext.RequestAborted)
                .ConfigureAwait(false);

        if (serverUser == null)
        {
            SignInRedirectHelper.RedirectToSignIn(context.HttpContext, returnUrl, failed: true);
            return;
        }

        context.Response.Redirect(SignInRedirectHelper.GetPostSignInUrl(context.Request, returnUrl));
    }

    private static string? GetReturnUrl(AuthenticationProperties? properties)
    {
        // Properties can be null when the failure happens before the state is read; a missing item
        // also gives null.
        return properties is not null && properties.Items.TryGetValue(ReturnUrlItem, out var returnUrl)
            ? returnUrl
            : null;
    }
}
