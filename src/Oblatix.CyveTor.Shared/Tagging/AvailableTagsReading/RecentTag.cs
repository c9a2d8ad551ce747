namespace Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;

/// <summary>
/// A tag combination used lately (or offered by an external source), with its latest notes and how often it was used.
/// </summary>
public record RecentTag(string[] Tags, string? Notes, int UseCount)
{
    public static RecentTag Create(string[] tags, string? notes, int useCount) => new(tags, notes, useCount);
}
