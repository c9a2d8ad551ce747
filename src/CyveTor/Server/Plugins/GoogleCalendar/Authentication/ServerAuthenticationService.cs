using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// Gives a valid access token of the connected Google account, from the configured client and stored refresh token.
/// </summary>
public class ServerAuthenticationService(AuthenticationService authenticationService, GlobalAppSettings appSettings, IE ie)
{
    public Task<Credentials> EnsureAuthenticatedAsync()
    {
        var snapshot = appSettings.GetSnapshot();
        var configuration = snapshot.GetGoogleCalendarConfiguration(ie)
            ?? throw new InvalidOperationException("Google Calendar is not configured.");
        var refreshToken = snapshot.GetGoogleCalendarRefreshToken(ie)
            ?? throw new InvalidOperationException("No Google account is connected.");
        return authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken);
    }
}
