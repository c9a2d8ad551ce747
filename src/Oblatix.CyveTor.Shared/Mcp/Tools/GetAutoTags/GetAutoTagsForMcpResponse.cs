namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTags;

/// <summary>
/// The matching auto tags.
/// </summary>
public record GetAutoTagsForMcpResponse(string? Notes = null, AutoTagModel[]? AutoTags = null);
