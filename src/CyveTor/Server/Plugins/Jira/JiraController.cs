/*
 * Handles the Jira OAuth connection steps for the web UI. An administrator stores the OAuth app in
 * the global settings together with this server's absolute callback URL. GetOAuthUri starts an
 * authentication session from that stored configuration and returns the sign-in URL, and Callback
 * completes the session with the returned state and code. A test session or a failure only
 * redirects to a message page, while a real sign-in stores the refresh token and cloud id in the
 * signed-in user's settings and redirects to the connections page.
 */
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace CyveTor.Server.Plugins.Jira;

/// <summary>
/// The Jira plugin's actions (<c>ui-api/jira</c>): an administrator sets the OAuth app (Jira Cloud, or a Jira Server
/// at its address), a user signs in at Atlassian or the Jira Server, whose redirect to the callback connects the
/// user's Jira account for writing worklogs.
/// </summary>
[Route("ui-api/jira"), Authorize]
public class JiraController(GlobalAppSettings appSettings, AuthenticationSessionService sessionService,
    IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, UrlHelper urlHelper, IE ie) : Controller
{
    /// <summary>
    /// Route helper for the plugin name "jira", used both for the redirect URI stored in the
    /// configuration and for the callback's redirect targets.
    /// </summary>
    private static readonly ConnectionUrls Urls = new("jira");

    [HttpPost("editconfiguration")]
    public async Task EditConfiguration([FromBody] JiraAppModel app, CancellationToken cancellationToken)
    {
        // Only a token allowed to modify global settings can change the app, and the check runs
        // before the settings are opened for update.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ModifyingGlobalSettings);
        await using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // The first argument is true exactly when no server address is given, which is the value
        // DataProvider reads as IsCloud.
        updater.SetJiraConfiguration(new Configuration(app.ServerUrl == null, app.ServerUrl, app.ClientId, app.ClientSecret,
            urlHelper.GetAbsoluteUrl(Urls.RedirectUriEndpoint())), ie);
        await updater.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Fails with InvalidOperationException until an administrator has saved a configuration, and
    /// isTest travels with the session to the callback.
    /// </summary>
    [HttpGet("getoauthuri")]
    public string GetOAuthUri(bool isTest = false) => sessionService.StartSession(new AuthenticationSession(
        appSettings.GetSnapshot().GetJiraConfiguration(ie) ?? throw new InvalidOperationException("Jira is not configured."), false, isTest));

    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string state, string code, CancellationToken cancellationToken)
    {
        var result = await sessionService.HandleCallbackAsync(state, code, cancellationToken);
        // A test sign-in ends here even when it succeeds, so its credentials are never saved. The
        // message is "OK" with Info type on success, otherwise the error text with Error type.
        if (result.ErrorMessage != null || result.Session!.IsTest)
        {
            return Redirect($"{Request.PathBase}/{Urls.Message(result.ErrorMessage ?? "OK", result.ErrorMessage == null ? UrlMessageType.Info : UrlMessageType.Error)}");
        }

        // The credentials are saved in the scope of the user who is signed in to this server when
        // the callback request arrives.
        await using var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(userAccessor.User.UserId), cancellationToken);
        updater.SetJiraCredentials(result.Credentials!.RefreshToken, result.Credentials.CloudId, ie);
        await updater.CommitAsync(cancellationToken);
        return Redirect($"{Request.PathBase}/{ConnectionUrls.MyConnections}");
    }
}
