namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// A connected Jira user and the time zone their worklog times are in (null where unknown).
/// </summary>
public record JiraUserWithTimeZone(string JiraUserId, TimeZoneInfo? TimeZone);
