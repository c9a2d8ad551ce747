namespace Oblatix.CyveTor.Shared.Equatable;

/// <summary>
/// Makes read-only lists that compare by value from sequences.
/// </summary>
public static class ReadOnlyEquatableListExtensions
{
    public static ReadOnlyEquatableList<T> ToReadOnlyEquatableList<T>(this IEnumerable<T> items) => new(items);
}
