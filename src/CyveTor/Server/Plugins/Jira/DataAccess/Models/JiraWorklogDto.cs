namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// A worklog in Jira's REST API (v2): its start with offset (<c>2021-01-17T12:34:00.000+0000</c>) and duration.
/// </summary>
public record JiraWorklogDto(string? Id, JiraWorklogAuthorDto? Author, string? Comment, string Started, int TimeSpentSeconds);
