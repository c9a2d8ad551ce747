namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// A screenshot's image to send: its content and file extension (png, jpeg, webp).
/// </summary>
public record ScreenshotImage(Stream ImageStream, string Extension);
