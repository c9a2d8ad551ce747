namespace CyveTor.Server.Plugins.Jira.Worklogs.Model;

/// <summary>
/// A Jira user: the account id on Jira Cloud, the user key on a Jira Server.
/// </summary>
public record JiraUser(string JiraUserId);
