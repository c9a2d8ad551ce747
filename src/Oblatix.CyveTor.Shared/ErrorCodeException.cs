namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A refused request that the client is told about by a stable error code (e.g. <c>ApiClients/NameInUse</c>).
/// </summary>
public abstract class ErrorCodeException(string message, string? errorCode) : Exception(message)
{
    public string? ErrorCode { get; } = errorCode;
}
