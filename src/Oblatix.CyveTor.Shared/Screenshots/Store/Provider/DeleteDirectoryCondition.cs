namespace Oblatix.CyveTor.Shared.Screenshots.Store.Provider;

/// <summary>
/// When a store deletes a directory: only where it is empty (a non-empty one is left alone), or with its contents.
/// </summary>
public enum DeleteDirectoryCondition
{
    IgnoreNonEmpty,
    Recursive
}
