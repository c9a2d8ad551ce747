namespace Oblatix.CyveTor.Server.DataExport;

/// <summary>
/// An exported file, as the stream that holds it, positioned at its start.
/// </summary>
public record FileStreamResponse(Stream Stream);
