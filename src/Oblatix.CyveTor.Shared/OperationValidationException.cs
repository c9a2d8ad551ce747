namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A request for an operation that is not allowed in the current state (HTTP 403).
/// </summary>
public class OperationValidationException(string message, string? errorCode = null) : ErrorCodeException(message, errorCode);
