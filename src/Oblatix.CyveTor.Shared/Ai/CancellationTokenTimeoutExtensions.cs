namespace Oblatix.CyveTor.Shared.Ai;

/// <summary>
/// Adds a timeout to a cancellation token.
/// </summary>
public static class CancellationTokenTimeoutExtensions
{
    public static LinkedCancellationTokenSourceWithTimeout CreateLinkedCancellationTokenSourceWithTimeout(
        this CancellationToken cancellationToken, TimeSpan timeout, TimeProvider timeProvider) =>
        new(cancellationToken, timeout, timeProvider);
}
