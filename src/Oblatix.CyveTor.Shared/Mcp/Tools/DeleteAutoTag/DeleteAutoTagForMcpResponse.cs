namespace Oblatix.CyveTor.Shared.Mcp.Tools.DeleteAutoTag;

/// <summary>
/// Notes on the deletion, including other auto tags that changed.
/// </summary>
public record DeleteAutoTagForMcpResponse(string? Notes = null);
