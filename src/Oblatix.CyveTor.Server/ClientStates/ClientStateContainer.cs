using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ClientStates;

/// <summary>
/// The latest stopwatch state each user's trackers reported, in memory, by user and environment (device).
/// </summary>
public class ClientStateContainer
{
    private readonly ConcurrentDictionary<(int UserId, string? EnvironmentId), StopwatchStateResource> _states = new();

    public void Set(int userId, SystemEnvironment? environment, StopwatchStateResource stopwatchState) =>
        _states[(userId, environment?.EnvironmentId)] = stopwatchState;
}
