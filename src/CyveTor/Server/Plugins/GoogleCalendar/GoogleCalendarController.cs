/*
 * Serves the Google Calendar connection flow over HTTP. EditConfiguration stores the OAuth client
 * together with an absolute redirect URI. GetOAuthUri starts a sign-in session from that stored
 * configuration and returns the address to send the browser to. Callback completes the session
 * with the state and code Google sends back, then either shows a message or saves the connection.
 * GetOAuthUri throws until a configuration has been saved.
 */
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;
using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace CyveTor.Server.Plugins.GoogleCalendar;

/// <summary>
/// The Google Calendar plugin's actions (<c>ui-api/googlecalendar</c>): an administrator sets the OAuth client, a
/// user signs in at Google, whose redirect to the callback connects the user's Google account (and gives the user a
/// Google Calendar timeline), and the connected account's calendars are listed.
/// </summary>
[Route("ui-api/googlecalendar"), Authorize]
public class GoogleCalendarController(GlobalAppSettings appSettings, AuthenticationSessionService sessionService, DataAccessApi dataAccessApi,
    SettingsService settingsService, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, UrlHelper urlHelper, IE ie) : Controller
{
    /// <summary>
    /// Builds this plugin's URLs from the name "googlecalendar": the redirect endpoint stored with
    /// the client, and the message page the callback redirects to.
    /// </summary>
    private static readonly ConnectionUrls Urls = new("googlecalendar");

    [HttpPost("editconfiguration")]
    public async Task EditConfiguration([FromBody] OAuthAppModel app, CancellationToken cancellationToken)
    {
        // Only callers allowed to modify global settings may change the client. The check runs
        // before any updater is opened.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ModifyingGlobalSettings);
        await using var updater = await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // The redirect URI is made absolute when the client is saved, and later sign-ins send this
        // stored value. The extension method encrypts the secret before storing it.
        updater.SetGoogleCalendarConfiguration(new Configuration(app.ClientId, app.ClientSecret, urlHelper.GetAbsoluteUrl(Urls.RedirectUriEndpoint())), ie);
        await updater.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// With isTest set, the sign-in only checks the configuration: the callback then reports OK and
    /// saves nothing.
    /// </summary>
    [HttpGet("getoauthuri")]
    public string GetOAuthUri(bool isTest = false) => sessionService.StartSession(new AuthenticationSession(
        appSettings.GetSnapshot().GetGoogleCalendarConfiguration(ie) ?? throw new InvalidOperationException("Google Calendar is not configured."), isTest));

    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string state, string code, CancellationToken cancellationToken)
    {
        var result = await sessionService.HandleCallbackAsync(state, code, cancellationToken);
        // Errors and test sign-ins both end on the message page, shown as an Error or as an Info
        // "OK" respectively, and nothing is saved.
        if (result.ErrorMessage != null || result.Session!.IsTest)
        {
            return Redirect($"{Request.PathBase}/{Urls.Message(result.ErrorMessage ?? "OK", result.ErrorMessage == null ? UrlMessageType.Info : UrlMessageType.Error)}");
        }

        // Only a successful non-test sign-in reaches this point: the signed-in user gets a
        // timeline and the account's refresh token is saved for them.
        await settingsService.CreateTimelineAndSaveRefreshTokenAsync(userAccessor.User, result.Tokens!.RefreshToken, cancellationToken);
        return Redirect($"{Request.PathBase}/{ConnectionUrls.MyConnections}");
    }

    [HttpGet("getcalendars")]
    public Task<Calendar[]> GetCalendars() => dataAccessApi.GetCalendarList();
}
