/*
 * Serves the Harvest connection flow. EditConfiguration stores the OAuth app with its secret
 * encrypted. GetOAuthUri reads that configuration back, decrypts the secret, and starts a session
 * flagged as an admin or user connection and as a test or not. Callback hands the state, code and
 * granted scope to ServerAuthenticationSessionService and redirects the browser to the relative
 * path it returns. GetOAuthUri throws until a configuration has been saved.
 */
using CyveTor.Server.Plugins.Harvest.Authentication;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace CyveTor.Server.Plugins.Harvest;

/// <summary>
/// The Harvest plugin's actions (<c>ui-api/harvest</c>): an administrator sets the OAuth app and connects the
/// server's Harvest account, users then connect their Harvest users; Harvest redirects each sign-in to the callback.
/// </summary>
[Route("ui-api/harvest"), Authorize]
public class HarvestController(GlobalAppSettings appSettings, AuthenticationSessionService sessionService,
    ServerAuthenticationSessionService serverSessionService, IAuthorizationTokenAccessor authorizationTokenAccessor, UrlHelper urlHelper, IE ie)
    : Controller
{
    /// <summary>
    /// The configuration is stored under this key directly: its secret is encrypted on write and
    /// decrypted on read in GetOAuthUri.
    /// </summary>
    private const string ConfigurationKey = "plugins.harvest.configuration";
    private static readonly ConnectionUrls Urls = new("harvest");

    [HttpPost("editconfiguration")]
    public async Task EditConfiguration([FromBody] OAuthAppModel app, CancellationToken cancellationToken)
    {
        // Only callers allowed to modify global settings may change the app. The check runs before
        // the updater is opened.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ModifyingGlobalSettings);
        await using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // The stored redirect URI is the absolute callback endpoint. The secret is encrypted
        // before storing.
        updater.Update(ConfigurationKey, new Configuration(app.ClientId, ie.E(app.ClientSecret), urlHelper.GetAbsoluteUrl(Urls.RedirectUriEndpoint())));
        await updater.CommitAsync(cancellationToken);
    }

    /// <param name="isAdmin">Whether an administrator connects the server's Harvest account, else the user their own.</param>
    [HttpGet("getoauthuri")]
    public string GetOAuthUri(bool isAdmin = false, bool isTest = false)
    {
        // Only an admin connection needs the global-settings permission; any signed-in user may
        // connect their own Harvest user.
        if (isAdmin)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.ModifyingGlobalSettings);
        }

        var configuration = appSettings.GetSnapshot().Get<Configuration?>(ConfigurationKey) ?? throw new InvalidOperationException("Harvest is not configured.");
        // The session gets the decrypted secret, which the token exchange posts to Harvest, while
        // the stored copy stays encrypted.
        return sessionService.StartSession(new AuthenticationSession(configuration with { ClientSecret = ie.D(configuration.ClientSecret) }, isAdmin, isTest));
    }

    /// <summary>
    /// Harvest also returns the granted scope, which is passed on with the state and code. The
    /// redirect goes to the path the service returns, under this app's PathBase.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string state, string code, string scope, CancellationToken cancellationToken) =>
        Redirect($"{Request.PathBase}/{await serverSessionService.HandleCallbackAsync(state, code, scope, cancellationToken)}");
}
