/*
 * A worklog change given as its state before and after.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public record JiraUpdate(Worklog? Before, Worklog? After);
