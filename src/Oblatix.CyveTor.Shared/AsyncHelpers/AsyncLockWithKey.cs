using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// Awaitable locks by key: one holder per key at a time, holders of different keys do not wait for each other.
/// Disposing what <see cref="LockAsync"/> gives releases the key.
/// </summary>
public sealed class AsyncLockWithKey(bool ignoreCase)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
        new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            if (!_locks.TryGetValue(key, out var entry))
            {
                entry = (new SemaphoreSlim(1, 1), 0);
            }

            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(key);
            throw;
        }

        return new Disposable(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
            {
                _locks.Remove(key);
                entry.Semaphore.Dispose();
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }
}
