namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;

/// <summary>
/// A day's synced ConnectWise time entries as stored: its owner (the tenant) and metadata come from the database.
/// </summary>
public class SyncedTimeEntriesByDayDocument
{
    public int Id { get; set; }
    public int? OwnerId { get; set; }
    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public int[] TimeEntryIds { get; set; } = [];

    public SyncedTimeEntriesByDay CreateFromDocument() => new(Id, TimeEntryIds, Timestamp);
}
