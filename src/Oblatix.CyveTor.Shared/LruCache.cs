/*
 * Keeps each entry twice: the dictionary finds a key's node directly, and the linked list orders
 * nodes from most to least recently used. This keeps moving, adding and evicting at constant cost.
 * All reads and writes of both structures happen under one lock.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A thread-safe cache that drops the least recently used entry beyond <c>maximumSize</c> entries and any entry older
/// than <c>maxAge</c>; without either, entries stay until removed.
/// </summary>
public class LruCache<TKey, TValue>(int? maximumSize = null, TimeSpan? maxAge = null) where TKey : notnull
{
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long AddedTicks)>> _entries = new();
    private readonly LinkedList<(TKey Key, TValue Value, long AddedTicks)> _usage = new();
    private readonly object _syncRoot = new();

    public TValue this[TKey key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The key '{key}' is not in the cache.");
        set => Add(key, value);
    }

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
        lock (_syncRoot)
        {
            // Expiry is checked only here. An expired entry stays, and counts toward maximumSize,
            // until a lookup finds it or eviction reaches it.
            if (_entries.TryGetValue(key, out var node) && !IsExpired(node.Value.AddedTicks))
            {
                _usage.Remove(node);
                _usage.AddFirst(node);
                value = node.Value.Value;
                return true;
            }

            if (node != null)
            {
                RemoveNode(node);
            }

            value = default;
            return false;
        }
    }

    /// <summary>
    /// Adds the value, or replaces the one cached for the key.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
        lock (_syncRoot)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                RemoveNode(existing);
            }

            // Ticks are Environment.TickCount64 milliseconds, which keep rising when the wall
            // clock changes. Example with maximumSize 2: adding a, b and c evicts a from the end
            // and leaves c and b. With maximumSize 0 the new entry is evicted at once.
            _entries[key] = _usage.AddFirst((key, value, Environment.TickCount64));
            while (maximumSize.HasValue && _entries.Count > maximumSize.Value)
            {
                RemoveNode(_usage.Last!);
            }
        }
    }

    /// <summary>
    /// createValue runs outside the lock, so two callers missing the same key can both create a
    /// value; the later Add replaces the earlier one.
    /// </summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> createValue)
    {
        if (TryGetValue(key, out var value))
        {
            return value;
        }

        value = createValue(key);
        Add(key, value);
        return value;
    }

    public bool Remove(TKey key)
    {
        lock (_syncRoot)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                return false;
            }

            RemoveNode(node);
            return true;
        }
    }

    public void Clear()
    {
        lock (_syncRoot)
        {
            _entries.Clear();
            _usage.Clear();
        }
    }

    /// <summary>
    /// Example: with maxAge 5 s, an entry added at tick 1000 is expired from tick 6001 on, since
    /// 5001 &gt; 5000.
    /// </summary>
    private bool IsExpired(long addedTicks) =>
        maxAge.HasValue && Environment.TickCount64 - addedTicks > maxAge.Value.TotalMilliseconds;

    private void RemoveNode(LinkedListNode<(TKey Key, TValue Value, long AddedTicks)> node)
    {
        _entries.Remove(node.Value.Key);
        _usage.Remove(node);
    }
}
