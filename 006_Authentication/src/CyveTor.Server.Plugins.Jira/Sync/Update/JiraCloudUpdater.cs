/*
 * Applies a batch of Jira worklog changes through the data provider one at a time, yielding a
 * report for each change as soon as it is handled. Each change maps the Jira author to a server
 * user id and that user's time zone, then picks create, update or delete according to which of
 * Before and After is set. Exceptions are caught into the report instead of being thrown, so later
 * changes in the batch still run.
 */
using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public class JiraCloudUpdater(DataProvider dataProvider, TimeProvider timeProvider)
{
    private readonly DataProvider _dataProvider = dataProvider;
    private readonly TimeProvider _timeProvider = timeProvider;

    public async IAsyncEnumerable<JiraUpdateReport> UpdateAsync(JiraUpdate[] updates, Dictionary<string,int> cyveTorUserIdsByAccountIds, Dictionary<int, JiraUserWithTimeZone> jiraUserByServerUserId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (JiraUpdate update in updates)
        {
            // The timestamp is taken before the work runs; Exception stays null when the change
            // succeeds.
            var report = new JiraUpdateReport(update, null, _timeProvider.GetUtcDateTimeNow());
            try
            {
                // The author comes from Before when present, else from After; a key missing from
                // either dictionary throws KeyNotFoundException, which is caught below and
                // reported.
                var cyveTorUserId = cyveTorUserIdsByAccountIds[update.Before?.Author?.JiraUserId ?? update.After!.Author!.JiraUserId];
                var timeZone = jiraUserByServerUserId[cyveTorUserId].TimeZone.MustNotBeNull();
                // Only After set means a new worklog, both set means an edit, and only Before set
                // means a deletion by issue key and id.
                if(update?.After is not null && update.Before is null)
                {
                    await _dataProvider.CreateWorkLogAsync(update.After, cyveTorUserId, timeZone, cancellationToken).ConfigureAwait(false);
                }
                else if (update?.Before is not null && update.After is not null)
                {
                    await _dataProvider.UpdateWorkLogAsync(update.After, cyveTorUserId, timeZone, cancellationToken).ConfigureAwait(false);
                }
                else if(update?.Before is not null && update.After is null)
                {
                    await _dataProvider.DeleteWorkLogAsync(update.Before.IssueKey, update.Before.Id, cyveTorUserId, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    throw new InvalidOperationException("Jira time entries not set");
                }
            }
            catch(Exception ex)
            {
                // The with-expression copies the record, keeping the update and timestamp while
                // adding the exception.
                report = report with
                {
                    Exception = ex,
                };
            }
            
            yield return report;
        }
    }
}
