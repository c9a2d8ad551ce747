using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The activity readers of the external timeline sources (plugins), by source name; plugins register theirs.
/// </summary>
public class TimelineSourceRegistry
{
    private readonly ConcurrentDictionary<string, IExternalSourceActivityReader> _readers = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterExternalSourceActivityReader(string sourceName, IExternalSourceActivityReader reader) => _readers[sourceName] = reader;

    public IExternalSourceActivityReader? GetExternalSourceActivityReader(string sourceName) => _readers.GetValueOrDefault(sourceName);
}
