namespace CyveTor.Server.Plugins.Jira.Sync.Update;

/// <summary>
/// How a worklog update went: the update, the exception where it failed, and when it was made (UTC).
/// </summary>
public record JiraUpdateReport(JiraUpdate Update, Exception? Exception, DateTime CreatedUtcTime);
