namespace Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;

/// <summary>
/// The saved auto tag, with notes on other auto tags that changed.
/// </summary>
public record SaveAutoTagForMcpResponse(string? Notes = null, AutoTagModel? AutoTag = null);
