namespace Oblatix.CyveTor.Shared;

/// <summary>
/// What a request names does not exist (HTTP 404).
/// </summary>
public class NotFoundException(string message) : Exception(message);
