namespace Oblatix.CyveTor.Shared.Client;

/// <summary>
/// What the server knows of the client making the request: its current time, in its own time zone.
/// </summary>
public record ClientContext(DateTimeOffset Time);
