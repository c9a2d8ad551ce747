namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A request whose arguments are not valid (HTTP 400).
/// </summary>
public class ArgumentValidationException(string message, string? errorCode = null) : ErrorCodeException(message, errorCode);
