/*
 * Stores timelines and their public change logs in the document database, and serves reading,
 * creating, appending changes, updating properties and deleting them. Creation runs under a lock:
 * it checks ownership and single-instance uniqueness, saves the home environment if it is new,
 * then writes the timeline. Rewriting an existing timeline gives it a fresh publish key and drops
 * its old changes. Each change is its own document, with an id built from the publish key and the
 * change number. Readers therefore fetch a range by computing ids from the counters kept in the
 * timeline's change log.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.DeviceConnection;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timelines, as Timeline documents (id: the timeline key; key: the single instance key; owner: the owner's user
/// id; with a concurrency timestamp), and their public change logs, one TimelineChange document per change (index:
/// the publish key).
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    TimeProvider timeProvider, ILogger<TimelineService> logger) : ITimelineService, IDocumentDatabase
{
    /// <summary>
    /// Serializes CreateTimelineAsync calls on this instance, so the checks and the write of one
    /// create are not interleaved with another's; the other methods do not take it.
    /// </summary>
    private readonly AsyncLock _createLock = new();

    /// <summary>
    /// Reads every Timeline document into an array; DisconnectReplacedTimelinesAsync scans this
    /// full list.
    /// </summary>
    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The document id is the TimelineKey (see Configure), so at most one match is expected; gives
    /// null when none is stored.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The document key is the SingleInstanceKey; the first match is taken if several share it.
    /// </summary>
    public async Task<Timeline?> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithKeys(singleInstanceKey), cancellationToken)
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Timeline> CreateTimelineAsync(CreateTimeline create, CancellationToken cancellationToken = default)
    {
        // Checked before the lock is taken, because the id is needed both to look up or save the
        // environment record and to store it on the timeline.
        var environmentId = create.HomeEnvironment.EnvironmentId
            ?? throw new ArgumentException("The timeline's home environment has no environment id.", nameof(create));
        // Held until the method returns, including the disconnection of replaced timelines.
        using var _ = await _createLock.LockAsync(cancellationToken).ConfigureAwait(false);

        var existing = await GetTimelineAsync(create.TimelineKey, cancellationToken).ConfigureAwait(false);
        // The same key held by another owner is rejected; the same owner republishing falls
        // through to the update branch below.
        if (existing != null && existing.OwnerId != create.OwnerId)
        {
            throw new OperationValidationException($"Timeline '{create.TimelineKey}' belongs to another user.");
        }

        // A single-instance key may map to only one timeline key; meeting it again on the same
        // timeline key is allowed, since that is a republish.
        if (create.SingleInstanceKey != null
            && await GetTimelineBySingleInstanceKeyAsync(create.SingleInstanceKey, cancellationToken).ConfigureAwait(false) is { } single
            && single.TimelineKey != create.TimelineKey)
        {
            throw new DBConcurrencyException($"A timeline for '{create.SingleInstanceKey}' exists already: '{single.TimelineKey}'.");
        }

        // The environment is only created here, never overwritten; device-mastered timelines
        // record the owner on it, others record null. Later changes to it go through
        // UpdateEnvironmentAsync.
        if (await timelineEnvironmentDatabase.GetAsync(environmentId, cancellationToken).ConfigureAwait(false) == null)
        {
            await timelineEnvironmentDatabase.SaveAsync(
                new TimelineEnvironment(create.HomeEnvironment, create.Master == TimelineMaster.Device ? create.OwnerId : null), cancellationToken).ConfigureAwait(false);
        }

        // Every create draws a new publish key (a Guid in "N" form), so a republished timeline's
        // old change documents no longer match its key. Private timelines get no change log. The
        // existing Timestamp is carried over for the update below.
        var timeline = new Timeline(create.TimelineKey, Guid.NewGuid().ToString("N"), create.OwnerId, environmentId)
        {
            SingleInstanceKey = create.SingleInstanceKey,
            Name = create.Name,
            Schema = create.Schema,
            Master = create.Master,
            IsPrivate = create.IsPrivate,
            PublicChangeLog = create.IsPrivate ? null : TimelineChangeLog.CreateNew(),
            Properties = TimelinePropertyUpdates.Empty.ApplyTo(create.Properties),
            CreatedFromEnvironment = create.CreatedFromEnvironment,
            Source = create.Source,
            Timestamp = existing?.Timestamp,
        };

        Timeline stored;
        if (existing == null)
        {
            stored = await documentDatabase.CreateAsync(timeline, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The update is made with the timestamp read above, which is the concurrency timestamp
            // that Configure sets up.
            stored = await documentDatabase.UpdateAsync(timeline, cancellationToken).ConfigureAwait(false);
            // Deletes by the old publish key; the new timeline starts with a new, empty change
            // log.
            await DeleteChangesAsync(existing.PublishKey, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Timeline {TimelineKey} published anew.", create.TimelineKey);
        }

        // Only device-mastered timelines replace older connected ones.
        if (create.Master == TimelineMaster.Device)
        {
            await DisconnectReplacedTimelinesAsync(stored, cancellationToken).ConfigureAwait(false);
        }

        return stored;
    }

    /// <summary>
    /// A null afterChangeId reads from change 1; an id the log does not know throws. A missing or
    /// private timeline throws not found. Example: ChangeCount 10, afterChangeId maps to 4,
    /// maxChangeCount 3 gives last = min(10, 4 + 3) = 7, so changes 5, 6 and 7 are read. A negative
    /// maxChangeCount counts as 0 and gives an empty result.
    /// </summary>
    public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId, int maxChangeCount,
        CancellationToken cancellationToken = default)
    {
        var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        var changeLog = timeline?.PublicChangeLog ?? throw new TimelineNotFoundException(timelineKey);
        var after = afterChangeId == null ? 0 : changeLog.GetChangeNumber(afterChangeId)
            ?? throw new DBConcurrencyException($"Timeline '{timelineKey}' has no change '{afterChangeId.Format()}'.");

        var last = Math.Min(changeLog.ChangeCount, after + Math.Max(0, maxChangeCount));
        if (last <= after)
        {
            return new TimelineChanges(timeline, []);
        }

        // Builds ids such as "key/000000000005" for each number after `after` up to `last`,
        // matching the ids Configure computes for change documents.
        var ids = Enumerable.Range(1, (int)(last - after)).Select(i => TimelineChangeDocument.CreateId(timeline.PublishKey, after + i)).ToArray();
        var changes = await documentDatabase.GetAsync<TimelineChangeDocument>(DocumentQuery.All.WithIds(ids), cancellationToken)
            .Select(d => d.Change).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return new TimelineChanges(timeline, changes);
    }

    /// <summary>
    /// Numbers continue from ChangeCount and change ids from LastChangeId, wrapping on overflow.
    /// Example: ChangeCount 10 and two changes give numbers 11 and 12, ids LastChangeId+1 and +2,
    /// and a log of (LastChangeId+2, 12). The timeline passed in supplies the counters, so it
    /// should be the stored version.
    /// </summary>
    public async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, CreatedByStamp? createdBy, SystemEnvironment? clientEnvironment,
        bool updateTimelineEnvironment, CancellationToken cancellationToken = default)
    {
        var changeLog = timeline.PublicChangeLog
            ?? throw new InvalidOperationException($"Timeline '{timeline.TimelineKey}' has no public change log.");
        // One timestamp is taken for all changes of the call.
        var now = timeProvider.GetUtcNow().UtcDateTime;
        var documents = changes.Select((change, i) =>
        {
            var number = changeLog.ChangeCount + i + 1;
            return (DocumentOperation.Update, new TimelineChangeDocument(timeline.PublishKey, number,
                change with { ChangeId = new RandomSequence(unchecked(changeLog.LastChangeId.Value + (ulong)(i + 1))), CreatedUtcTime = now, CreatedBy = createdBy }));
        }).ToArray();

        if (documents.Length > 0)
        {
            // Change documents are written before the timeline's counters move; readers only fetch
            // up to ChangeCount, so they are served only once the update below succeeds.
            await documentDatabase.ExecuteBatchAsync(documents, cancellationToken).ConfigureAwait(false);
        }

        // Runs even when there are no changes, storing the timeline again with the same counters.
        var updated = await documentDatabase.UpdateAsync(timeline with
        {
            PublicChangeLog = new TimelineChangeLog(new RandomSequence(unchecked(changeLog.LastChangeId.Value + (ulong)changes.Length)),
                changeLog.ChangeCount + changes.Length)
        }, cancellationToken).ConfigureAwait(false);

        // The environment is refreshed only when the caller asks for it and supplies one.
        if (updateTimelineEnvironment && clientEnvironment != null)
        {
            await UpdateEnvironmentAsync(updated, clientEnvironment, cancellationToken).ConfigureAwait(false);
        }

        return updated;
    }

    /// <summary>
    /// Applies the updates onto the timeline's current properties and stores the result.
    /// </summary>
    public Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken = default) =>
        documentDatabase.UpdateAsync(timeline with { Properties = propertyUpdates.ApplyTo(timeline.Properties) }, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, CreatedByStamp? deletedBy, CancellationToken cancellationToken = default)
    {
        var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        // Change documents are removed and the deletion logged only if the timeline existed and
        // the delete removed at least one document; a null deletedBy is logged as "the server".
        if (timeline != null && await documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false) > 0)
        {
            await DeleteChangesAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Timeline {TimelineKey} deleted by {DeletedBy}, reason: {Reason}", timelineKey,
                deletedBy == null ? "the server" : $"{deletedBy.Name} ({deletedBy.Id})", reason);
        }
    }

    void IDocumentDatabase.Configure()
    {
        // Timeline documents take their id from TimelineKey, their key from SingleInstanceKey and
        // their owner from OwnerId. The timestamp is a new random sequence on the first write and
        // the next in the sequence after that. The stored timestamp and update time are copied
        // back into the returned record.
        documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey)
            .SetComputedKey(t => t.SingleInstanceKey)
            .SetOwner(t => t.OwnerId)
            .SetComputedTimestamp(t => t.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .SetUpdateDocumentMetadata((t, m) => t with
            {
                Timestamp = m.Timestamp == null ? null : RandomSequence.Parse(m.Timestamp),
                LastUpdate = new TimelineLastUpdate(m.UpdatedUtcTime)
            }));
        // Change documents are indexed by publish key, so DeleteChangesAsync can remove a whole
        // publication in one query.
        documentDatabase.Configure(DocumentConfiguration.Create<TimelineChangeDocument>()
            .SetDocumentType("TimelineChange")
            .SetComputedId(d => TimelineChangeDocument.CreateId(d.PublishKey, d.Number))
            .SetComputedIndex(d => d.PublishKey));
    }

    /// <summary>
    /// The count of deleted documents is returned, but the callers here ignore it.
    /// </summary>
    private Task<int> DeleteChangesAsync(string publishKey, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync<TimelineChangeDocument>(DocumentQuery.All.WithIndex(publishKey), cancellationToken);

    private async Task DisconnectReplacedTimelinesAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        // A replaced timeline is another timeline with the same owner and environment,
        // device-mastered, of the same schema type name, and still connected.
        var replaced = (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t =>
            t.TimelineKey != timeline.TimelineKey && t.OwnerId == timeline.OwnerId && t.EnvironmentId == timeline.EnvironmentId
            && t.Master == TimelineMaster.Device && t.Schema.Type.Name == timeline.Schema.Type.Name
            && t.ConnectionState == TimelineConnectionStates.Connected);
        // Each one is updated on its own, not in a batch.
        foreach (var old in replaced)
        {
            await documentDatabase.UpdateAsync(old with { ConnectionState = TimelineConnectionStates.Disconnected }, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Timeline {TimelineKey} disconnected: replaced by {NewTimelineKey}.", old.TimelineKey, timeline.TimelineKey);
        }
    }

    private async Task UpdateEnvironmentAsync(Timeline timeline, SystemEnvironment clientEnvironment, CancellationToken cancellationToken)
    {
        // Copies the client's values into a new environment, then forces environmentId to the
        // timeline's own, so the stored record always carries that id.
        var environment = new SystemEnvironment();
        foreach (var (name, value) in clientEnvironment)
        {
            environment[name] = value;
        }

        environment["environmentId"] = timeline.EnvironmentId;
        var stored = await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
        // Saves only when the environment differs from the stored one; it keeps the stored owner,
        // or uses the timeline owner when nothing was stored yet.
        if (!TimelineEnvironmentDatabase.EnvironmentsEqual(stored?.Environment, environment))
        {
            await timelineEnvironmentDatabase.SaveAsync(new TimelineEnvironment(environment, stored == null ? timeline.OwnerId : stored.OwnerId), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
