/*
 * Worklog entry on an issue, holding time spent and billable seconds as separate values.
 */
using CyveTor.Server.Plugins.Jira.Worklogs.Model;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record Worklog(int? Id, int TimeSpentSeconds, DateTime Started, string Comment, JiraUser Author, string IssueKey, bool IsBillable, long BillableSeconds);
