namespace CyveTor.Server.Plugins.Jira.Sync.SyncedTimeEntries;

/// <summary>
/// The ids of the Jira worklogs the server wrote for a user on a day.
/// </summary>
public record JiraSyncedWorklogs(int UserId, DateOnly Date, int[] WorklogIds);
