namespace CyveTor.Server.Plugins.Jira.Sync.Helpers;

/// <summary>
/// A worklog the server wrote to Jira for a user: its day, its Jira id and the server user.
/// </summary>
public record JiraWorklogSave(DateOnly Started, int Id, int MtUserId);
