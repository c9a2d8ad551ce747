using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// The schema versions that this run found and left, by database and schema name.
/// </summary>
public class DatabaseUpgrades
{
    private readonly ConcurrentDictionary<(string ConnectionInfoKey, string Name), DatabaseUpgrade> _upgrades = new();

    public DatabaseUpgrade Get(string connectionInfoKey, string name) =>
        _upgrades.GetValueOrDefault((connectionInfoKey, name))
        ?? throw new InvalidOperationException($"The {name} schema of {connectionInfoKey} has not been initialized.");

    internal void Set(string connectionInfoKey, string name, DatabaseUpgrade upgrade) => _upgrades[(connectionInfoKey, name)] = upgrade;

    internal void Remove(string connectionInfoKey, string name) => _upgrades.TryRemove((connectionInfoKey, name), out _);
}
