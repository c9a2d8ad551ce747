namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// Thrown where a tag name cannot be stored.
/// </summary>
public class InvalidTagNameException(string message) : Exception(message);
