namespace Oblatix.CyveTor.Shared.Intervals;

/// <summary>
/// A span from <see cref="Start"/> (included) to <see cref="End"/> (excluded); empty where it does not end after it
/// starts.
/// </summary>
public readonly record struct Interval<T>(T Start, T End) where T : IComparable<T>
{
    public bool IsEmpty => End.CompareTo(Start) <= 0;
}
