namespace Oblatix.CyveTor.Shared.Helpers;

public static class ExceptionExtensions
{
    /// <summary>
    /// Whether the exception is the cancellation asked for through the token.
    /// </summary>
    public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
}
