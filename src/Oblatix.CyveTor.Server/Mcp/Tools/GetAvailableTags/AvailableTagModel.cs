namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

/// <summary>
/// A tag combination a user may pick: its tags, their display name, the latest notes and whether it is billable.
/// </summary>
public record AvailableTagModel(string[] Tags, string DisplayName, string? Notes, bool IsBillable);
