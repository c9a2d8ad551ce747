/*
 * Exposes the Zoom OAuth steps for the web UI. An administrator saves the app's client id and
 * secret with this server's absolute callback URL in the global settings. GetOAuthUri starts an
 * authentication session from the stored configuration and returns the sign-in URL. Callback
 * passes the returned state and code, together with the signed-in user, to
 * ServerAuthenticationSessionService and redirects to the relative path it returns.
 */
using CyveTor.Server.Plugins.Zoom.Authentication;
using CyveTor.Server.Plugins.Zoom.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace CyveTor.Server.Plugins.Zoom;

/// <summary>
/// The Zoom plugin's actions (<c>ui-api/zoom</c>): an administrator sets the OAuth app, a user starts the sign-in at
/// Zoom and Zoom's redirect comes back to the callback, which connects the user's Zoom account.
/// </summary>
[Route("ui-api/zoom"), Authorize]
public class ZoomController(GlobalAppSettings appSettings, AuthenticationSessionService sessionService,
    ServerAuthenticationSessionService serverSessionService, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor,
    UrlHelper urlHelper, IE ie) : Controller
{
    /// <summary>
    /// Gives the redirect URI for the configuration, built from the plugin name "zoom".
    /// </summary>
    private static readonly ConnectionUrls Urls = new("zoom");

    [HttpPost("editconfiguration")]
    public async Task EditConfiguration([FromBody] OAuthAppModel app, CancellationToken cancellationToken)
    {
        // Only a token allowed to modify global settings can change the app, and the check runs
        // before the settings are opened.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ModifyingGlobalSettings);
        await using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.SetZoomConfiguration(new Configuration(app.ClientId, app.ClientSecret, urlHelper.GetAbsoluteUrl(Urls.RedirectUriEndpoint())), ie);
        await updater.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Fails with InvalidOperationException until a configuration is saved, and isTest is carried
    /// in the session.
    /// </summary>
    [HttpGet("getoauthuri")]
    public string GetOAuthUri(bool isTest = false) => sessionService.StartSession(new AuthenticationSession(
        appSettings.GetSnapshot().GetZoomConfiguration(ie) ?? throw new InvalidOperationException("Zoom is not configured."), isTest));

    /// <summary>
    /// The returned path is prefixed with the request's path base, so the redirect stays under the
    /// base path the app is served from.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string state, string code, CancellationToken cancellationToken) =>
        Redirect($"{Request.PathBase}/{await serverSessionService.HandleCallbackAsync(state, code, userAccessor.User, cancellationToken)}");
}
