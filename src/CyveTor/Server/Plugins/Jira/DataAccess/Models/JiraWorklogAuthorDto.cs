namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// A worklog's author in Jira's REST API: an account id on Jira Cloud, a key and name on a Jira Server.
/// </summary>
public record JiraWorklogAuthorDto(string? AccountId, string? Key, string? Name);
