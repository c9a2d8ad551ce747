namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;

/// <summary>
/// The ids of the ConnectWise time entries synced for a day (<see cref="Id"/>: the day's <see cref="DateOnly.DayNumber"/>),
/// with the stored concurrency timestamp (null before it is first saved).
/// </summary>
public record SyncedTimeEntriesByDay(int Id, int[] TimeEntryIds, string? Timestamp = null)
{
    public SyncedTimeEntriesByDayDocument CreateDto(int? ownerId) =>
        new() { Id = Id, OwnerId = ownerId, TimeEntryIds = TimeEntryIds, Timestamp = Timestamp };
}
