/*
 * Keeps, for each user and day, the set of Jira worklog ids the sync saved, merging batches of
 * added and removed worklog saves into one document per day. Configure registers the document type
 * with a computed id and the user as owner. UpdateSyncedTimeEntriesAsync reads each touched day's
 * document, applies the changes, and writes the document or deletes it.
 */
using System.Globalization;
using CyveTor.Server.Plugins.Jira.Sync.Helpers;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace CyveTor.Server.Plugins.Jira.Sync.SyncedTimeEntries;

/// <summary>
/// Remembers which Jira worklogs the server wrote, per user and day, as JiraSyncedWorklogs documents
/// (id: user id/yyyy-MM-dd, owner: the user); a day left without worklogs has its document deleted.
/// </summary>
public class JiraSyncedTimeEntriesProvider(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    /// <summary>
    /// Serializes updates within this instance, so that two batches touching the same day cannot
    /// read the same document and overwrite each other's ids.
    /// </summary>
    private readonly AsyncLock _updateLock = new();

    public async Task UpdateSyncedTimeEntriesAsync(JiraWorklogSave[] added, JiraWorklogSave[] removed, CancellationToken cancellationToken)
    {
        using var _ = await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false);
        // Each distinct user and day pair found in either list is processed once, with Started
        // used as the day key.
        foreach (var day in added.Concat(removed).Select(w => (w.MtUserId, w.Started)).Distinct())
        {
            var id = Id(day.MtUserId, day.Started);
            var stored = await documentDatabase.GetAsync<JiraSyncedWorklogs>(DocumentQuery.All.WithIds(id), cancellationToken)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            // Union, then Except: an id both added and removed in one batch ends up absent, and
            // duplicate ids are kept once. For example, stored [1,2] with added [3] and removed
            // [1] gives [2,3].
            var worklogIds = (stored?.WorklogIds ?? [])
                .Union(added.Where(w => (w.MtUserId, w.Started) == day).Select(w => w.Id))
                .Except(removed.Where(w => (w.MtUserId, w.Started) == day).Select(w => w.Id))
                .ToArray();

            // An empty set deletes the day's document rather than storing an empty array.
            if (worklogIds.Length == 0)
            {
                await documentDatabase.DeleteAsync<JiraSyncedWorklogs>(DocumentQuery.All.WithIds(id), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await documentDatabase.UpdateAsync(new JiraSyncedWorklogs(day.MtUserId, day.Started, worklogIds), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<JiraSyncedWorklogs>()
            .SetDocumentType("JiraSyncedWorklogs")
            .SetComputedId(w => Id(w.UserId, w.Date))
            .SetOwner(w => w.UserId));
    }

    /// <summary>
    /// User 7 gives "7/" followed by the date as yyyy-MM-dd. Invariant culture keeps the id the
    /// same whatever the server's culture.
    /// </summary>
    private static string Id(int userId, DateOnly date) =>
        $"{userId.ToString(CultureInfo.InvariantCulture)}/{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
}
