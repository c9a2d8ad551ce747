using System.ComponentModel;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;

/// <summary>
/// A tag activity to save: tags over a local time interval, with notes.
/// </summary>
public record SaveTagActivityModel(
    [property: Description("Start time. Format: 'YYYY-MM-DDTHH:MM:SS'")] string StartTime,
    [property: Description("End time. Format: 'YYYY-MM-DDTHH:MM:SS'")] string EndTime,
    [property: Description("Tags, each one tag, as listed by the get available tags tool.")] string[] Tags,
    [property: Description("Notes.")] string? Notes = null);
