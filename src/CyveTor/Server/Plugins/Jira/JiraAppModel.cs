namespace CyveTor.Server.Plugins.Jira;

/// <summary>
/// The Jira OAuth app an administrator registered: at Atlassian for Jira Cloud (no server address), else at the Jira
/// Server with the address.
/// </summary>
public record JiraAppModel(string ClientId, string ClientSecret, string? ServerUrl);
