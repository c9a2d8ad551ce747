namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A request that conflicts with data changed or taken by someone else (HTTP 409).
/// </summary>
public class ConcurrencyValidationException(string message, string? errorCode = null) : ErrorCodeException(message, errorCode);
