/*
 * Applies a batch of worklog changes to Jira through DataProvider and yields one report per change
 * as it goes. Each change is classified by which of Before and After is set: only After creates,
 * both update, only Before deletes. The author's Jira user id is mapped to a CyveTor user id,
 * which in turn selects the user's time zone. Failures are stored in the change's report instead
 * of stopping the loop. The work after the loop, which records created and deleted worklogs in the
 * synced-entries store and then rewrites each created worklog's comment, runs only if the caller
 * enumerates the sequence to its end.
 */
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Sync.Helpers;
using CyveTor.Server.Plugins.Jira.Sync.SyncedTimeEntries;
using System.Linq;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TimeZones;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Sync.Update;

public class JiraServerUpdater
{
    private readonly DataProvider _dataProvider;
    private readonly JiraSyncedTimeEntriesProvider _syncedTimeEntriesProvider;
    private readonly TimeProvider _timeProvider;
    
    public JiraServerUpdater(DataProvider dataProvider, JiraSyncedTimeEntriesProvider syncedTimeEntriesProvider, TimeProvider timeProvider)
    {
        _dataProvider = dataProvider;
        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
        _timeProvider = timeProvider;
    }

    public async IAsyncEnumerable<JiraUpdateReport> UpdateAsync(
        JiraUpdate[] updates,
        Dictionary<string, int> cyveTorUserIdsByAccountIds,
        Dictionary<int, JiraUserWithTimeZone> jiraUserByServerUserId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var timeEntriesToUpdateInCyraRel = new List<TimeEntryToUpdate>();
        var timeEntriesToUpdate = new List<JiraWorklogSave>();

        JiraUpdate[] notNullJiraUpdatesArray = updates;
        
        for (var i = 0; i < notNullJiraUpdatesArray.Length; i++)
        {
            var jiraUpdate = notNullJiraUpdatesArray[i];
            // The report's timestamp is taken before the change is attempted and is kept even when
            // an exception is added later.
            var report = new JiraUpdateReport(jiraUpdate, null, _timeProvider.GetUtcDateTimeNow());
            
            try
            {
                // The author comes from Before when it is present, otherwise from After, so
                // deletes and updates both use the old author.
                var jiraUserId = jiraUpdate.Before != null
                    ? jiraUpdate.Before.Author.MustNotBeNull("jiraUpdate.Before.Author").JiraUserId
                    : jiraUpdate.After!.Author.MustNotBeNull("jiraUpdate.After!.Author").JiraUserId;

                // An unmapped Jira user or CyveTor user makes this lookup or the next one throw
                // KeyNotFoundException, which ends up in the report.
                var mtUserId = cyveTorUserIdsByAccountIds[jiraUserId];
                
                var userTimeZone = jiraUserByServerUserId[mtUserId].TimeZone.MustNotBeNull("jiraUserByServerUserId[cyveTorUserId].TimeZone");
                
                if (jiraUpdate is { Before: null, After: not null })
                {
                    // The created worklog is kept so that, after the loop, it can be registered in
                    // the store by its Id and have its comment rewritten.
                    var entry = await _dataProvider.CreateWorkLogAsync(jiraUpdate.After, mtUserId, userTimeZone, cancellationToken).ConfigureAwait(false);
                    timeEntriesToUpdateInCyraRel.Add(new TimeEntryToUpdate(entry.MustNotBeNull("entry"), mtUserId, userTimeZone));
                } else if (jiraUpdate is { Before: not null, After: not null })
                {
                    // Updates are added to neither list, so the synced-entries store is not
                    // touched for them.
                    await _dataProvider.UpdateWorkLogAsync(jiraUpdate.After, mtUserId, userTimeZone, cancellationToken).ConfigureAwait(false);
                } else if (jiraUpdate is {Before: not null, After: null})
                {
                    await _dataProvider.DeleteWorkLogAsync(jiraUpdate.Before.IssueKey, jiraUpdate.Before.Id, mtUserId, cancellationToken).ConfigureAwait(false);
                    // The deleted worklog is recorded by its start date, id and user so the store
                    // can drop it after the loop.
                    timeEntriesToUpdate.Add(new JiraWorklogSave(
                        Started: jiraUpdate.Before.Started.ToDateOnly(),
                        Id: jiraUpdate.Before.Id.MustNotBeNull("jiraUpdate.Before.Id"),
                        MtUserId: mtUserId));
                }
                else
                {
                    // Reached only when both Before and After are null.
                    throw new InvalidOperationException("Jira time entries not set");
                }
            }
            catch (Exception exception)
            {
                report = report with { Exception = exception };
            }

            yield return report;
        }

        // Created worklogs go in the first array, with Id!.Value assuming that the create returned
        // an id, and deleted ones go in the second.
        await _syncedTimeEntriesProvider.UpdateSyncedTimeEntriesAsync(timeEntriesToUpdateInCyraRel.Select(x => new JiraWorklogSave(x.Worklog.Started.ToDateOnly(), x.Worklog.Id!.Value, x.CyveTorUserId)).ToArray(), timeEntriesToUpdate.ToArray(), cancellationToken).ConfigureAwait(false);
        
        // Unlike failures inside the loop, an exception here reaches the consumer of the
        // enumeration.
        foreach (var entryToAdd in timeEntriesToUpdateInCyraRel)
        {
            await UpdateTimeEntryWithCyveTorTagAsync(entryToAdd.Worklog, entryToAdd.CyveTorUserId, entryToAdd.UserTimeZone, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UpdateTimeEntryWithCyveTorTagAsync(Worklog worklog, int cyveTorUserId, TimeZoneInfo jiraSystemTimeZone, CancellationToken cancellationToken)
    {
        // The comment is passed through RemoveEnd with the " [CyveTor]" marker and written back
        // with the same update call used for edited worklogs.
        var comment = worklog.Comment.RemoveEnd(" [CyveTor]");
        await _dataProvider.UpdateWorkLogAsync(worklog with { Comment = comment }, cyveTorUserId, jiraSystemTimeZone, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Carries what the post-loop steps need for a created worklog: the worklog, its owner and that
    /// owner's time zone.
    /// </summary>
    private record TimeEntryToUpdate(Worklog Worklog, int CyveTorUserId, TimeZoneInfo UserTimeZone);
}
