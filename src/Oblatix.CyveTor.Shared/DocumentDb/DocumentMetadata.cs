namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// What the database keeps beside a document's data: its id, key, index, owner, concurrency timestamp and the time
/// it was last written.
/// </summary>
public record DocumentMetadata(string Id, string? Key, string? Index, string? Owner, string? Timestamp, DateTime UpdatedUtcTime);
