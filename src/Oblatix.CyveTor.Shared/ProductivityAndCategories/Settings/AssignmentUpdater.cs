/*
 * Buffers edits to the assignments in memory and keeps the current view, the pending deletes and
 * the pending writes apart, so that CommitAsync sends only what changed. Disposing only releases
 * the lock, so anything not committed by then is never stored.
 */
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Changes the stored assignments: nothing is stored before <see cref="CommitAsync"/>. Disposing it lets the next
/// updater open.
/// </summary>
public sealed class AssignmentUpdater(DocumentDatabase documentDatabase, IReadOnlyList<Assignment> assignments, IDisposable updateLock) : IDisposable
{
    private readonly List<Assignment> _assignments = [.. assignments];
    private readonly List<Assignment> _deleted = [];
    /// <summary>
    /// Pending writes are keyed by assignment key, so repeated updates of one key write only the
    /// last value.
    /// </summary>
    private readonly Dictionary<AssignmentKey, Assignment> _updated = [];

    /// <summary>
    /// The assignments with the changes so far, as they stand now.
    /// </summary>
    public Assignment[] GetAssignments() => _assignments.ToArray();

    public void Update(AssignmentKey key, AssignmentValue value)
    {
        var assignment = new Assignment(key, value);
        _assignments.RemoveAll(a => a.Key == key);
        _assignments.Add(assignment);
        // A key that was deleted and then rewritten in this updater is no longer deleted at
        // commit.
        _deleted.RemoveAll(a => a.Key == key);
        _updated[key] = assignment;
    }

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        _deleted.AddRange(_assignments.Where(predicate));
        _assignments.RemoveAll(a => predicate(a));
        // Drops pending writes whose key was just deleted, so the commit does not recreate them.
        foreach (var key in _updated.Keys.Where(k => !_assignments.Any(a => a.Key == k)).ToArray())
        {
            _updated.Remove(key);
        }
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_deleted.Count > 0)
        {
            // Document ids are the formatted keys, matching the computed id the factory
            // configures. Deletes run before writes.
            await documentDatabase.DeleteAsync<Assignment>(DocumentQuery.All.WithIds(_deleted.Select(a => a.Key.Format()).ToArray()), cancellationToken)
                .ConfigureAwait(false);
            // Each list is cleared only after its call succeeds, so a failed commit can be retried
            // with whatever is left.
            _deleted.Clear();
        }

        if (_updated.Count > 0)
        {
            await documentDatabase.ExecuteBatchAsync(_updated.Values.Select(a => (DocumentOperation.Update, a)).ToArray(), cancellationToken)
                .ConfigureAwait(false);
            _updated.Clear();
        }
    }

    public void Dispose() => updateLock.Dispose();
}
