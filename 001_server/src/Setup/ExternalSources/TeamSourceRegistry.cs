/*
 * Maps source names to team readers, one reader per name, in a thread-safe dictionary with
 * case-sensitive keys.
 */
using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class TeamSourceRegistry
{
    private readonly ConcurrentDictionary<string, IExternalSourceTeamReader> _readers = new();

    /// <summary>
    /// Returns null for an unregistered name.
    /// </summary>
    public IExternalSourceTeamReader? GetExternalSourceTeamReader(string sourceName)
    {
        return _readers.GetValueOrDefault(sourceName);
    }

    public void RegisterExternalSourceTeamReader(string sourceName, IExternalSourceTeamReader teamReader)
    {
        if (!_readers.TryAdd(sourceName, teamReader))
            throw new InvalidOperationException($"Team reader for source '{sourceName}' already registered.");
    }

    /// <summary>
    /// Removing an unknown name does nothing.
    /// </summary>
    public void UnregisterSource(string sourceName)
    {
        _readers.TryRemove(sourceName, out _);
    }
}
