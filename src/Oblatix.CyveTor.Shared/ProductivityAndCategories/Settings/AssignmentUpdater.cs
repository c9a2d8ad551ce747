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

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        _deleted.AddRange(_assignments.Where(predicate));
        _assignments.RemoveAll(a => predicate(a));
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_deleted.Count > 0)
        {
            await documentDatabase.DeleteAsync<Assignment>(DocumentQuery.All.WithIds(_deleted.Select(a => a.Key.Format()).ToArray()), cancellationToken)
                .ConfigureAwait(false);
            _deleted.Clear();
        }
    }

    public void Dispose() => updateLock.Dispose();
}
