namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

/// <summary>
/// A valid Jira access token, the refresh token to keep and, for Jira Cloud, the site id.
/// </summary>
public record Credentials(string AccessToken, string RefreshToken, string? CloudId);
