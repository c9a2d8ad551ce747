using System.Collections;

namespace Oblatix.CyveTor.Shared.Equatable;

/// <summary>
/// A read-only list that equals another with the same items in the same order, so that records holding it compare
/// by value.
/// </summary>
public sealed class ReadOnlyEquatableList<T> : IReadOnlyList<T>, IEquatable<ReadOnlyEquatableList<T>>
{
    private readonly T[] _items;
    private readonly IEqualityComparer<T> _comparer;

    public ReadOnlyEquatableList(IEnumerable<T> items) : this(items, null)
    {
    }

    public ReadOnlyEquatableList(IEnumerable<T> items, IEqualityComparer<T>? comparer)
    {
        _items = items.ToArray();
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(ReadOnlyEquatableList<T>? other) => other != null && _items.SequenceEqual(other._items, _comparer);

    public override bool Equals(object? obj) => Equals(obj as ReadOnlyEquatableList<T>);

    public override int GetHashCode() => _items.Aggregate(_items.Length, (hash, item) => HashCode.Combine(hash, item == null ? 0 : _comparer.GetHashCode(item)));
}
