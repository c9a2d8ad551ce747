namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Holds a cache that can be dropped, e.g. when what it caches has changed.
/// </summary>
public interface ICacheThings
{
    /// <summary>
    /// Drops everything the cache holds.
    /// </summary>
    void InvalidateCache();
}
