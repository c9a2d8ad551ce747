namespace Oblatix.CyveTor.Shared;

/// <summary>
/// An operation that could not be done because the data it relies on was changed meanwhile (HTTP 409).
/// </summary>
public class ConcurrencyException(string message, Exception? innerException = null) : Exception(message, innerException);
