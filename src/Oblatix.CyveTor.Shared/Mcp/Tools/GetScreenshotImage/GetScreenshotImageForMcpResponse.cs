namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetScreenshotImage;

/// <summary>
/// The screenshot image and its media type, or notes on why there is none.
/// </summary>
public record GetScreenshotImageForMcpResponse(string? Notes = null, byte[]? Image = null, string? MimeType = null);
