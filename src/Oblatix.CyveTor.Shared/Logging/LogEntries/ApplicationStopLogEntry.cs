/*
 * Holds the system clock's time at the moment the entry is constructed.
 */
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public DateTimeOffset Time { get; } = Clock.System.Now();
}
