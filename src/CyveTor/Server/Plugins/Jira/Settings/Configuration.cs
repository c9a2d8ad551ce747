namespace CyveTor.Server.Plugins.Jira.Settings;

/// <summary>
/// The Jira OAuth app the plugin signs in with: Jira Cloud (Atlassian's sign-in) or a Jira Server at its address,
/// and the address the sign-in redirects back to.
/// </summary>
public record Configuration(bool IsCloud, string? ServerUrl, string ClientId, string ClientSecret, string RedirectUri);
