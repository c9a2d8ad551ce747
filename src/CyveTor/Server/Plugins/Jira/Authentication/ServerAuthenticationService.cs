/*
 * Reads the user's Jira configuration and stored refresh token from the user's settings scope and
 * has AuthenticationService produce credentials from them. When Jira returns a different refresh
 * token, the new token and cloud id are written back before returning. The configuration is
 * returned with the credentials so that callers such as DataProvider can choose between the Jira
 * Cloud and Jira Server addresses.
 */
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

/// <summary>
/// Gives a valid access token of a user's Jira connection, keeping the new refresh token where Jira rotated it.
/// </summary>
public class ServerAuthenticationService(AuthenticationService authenticationService, GlobalAppSettings appSettings, IE ie)
{
    public async Task<(Credentials Credentials, Configuration Configuration)> EnsureAuthenticatedAsync(int userId, CancellationToken cancellationToken)
    {
        var snapshot = appSettings.GetSnapshot(SettingsScopes.User(userId));
        var configuration = snapshot.GetJiraConfiguration(ie) ?? throw new InvalidOperationException("Jira is not configured.");
        // A missing configuration or a missing token ends the call with InvalidOperationException
        // before any token request is made.
        var refreshToken = snapshot.GetJiraRefreshToken(ie) ?? throw new InvalidOperationException($"User {userId} has not connected Jira.");
        var credentials = await authenticationService.EnsureAuthenticatedAsync(configuration, snapshot.GetJiraCloudId()!, refreshToken).ConfigureAwait(false);

        // A settings write happens only when the refresh token changed; an unchanged token leaves
        // the user's settings untouched, so repeated calls commit nothing.
        if (credentials.RefreshToken != refreshToken)
        {
            // The updater is disposed at the end of the block, after CommitAsync has run.
            await using var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(userId), cancellationToken).ConfigureAwait(false);
            updater.SetJiraCredentials(credentials.RefreshToken, credentials.CloudId, ie);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        return (credentials, configuration);
    }
}
