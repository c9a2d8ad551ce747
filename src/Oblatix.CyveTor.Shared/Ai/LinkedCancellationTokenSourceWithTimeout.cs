namespace Oblatix.CyveTor.Shared.Ai;

/// <summary>
/// A cancellation that comes from the linked token or from the timeout; <see cref="TimeoutToken"/> tells which.
/// </summary>
public sealed class LinkedCancellationTokenSourceWithTimeout : IDisposable
{
    private readonly CancellationTokenSource _timeout;
    private readonly CancellationTokenSource _linked;

    public LinkedCancellationTokenSourceWithTimeout(CancellationToken cancellationToken, TimeSpan timeout, TimeProvider timeProvider)
    {
        _timeout = new CancellationTokenSource(timeout, timeProvider);
        _linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _timeout.Token);
    }

    /// <summary>Canceled when the linked token is canceled or the timeout elapses.</summary>
    public CancellationToken Token => _linked.Token;

    /// <summary>Canceled when the timeout elapses.</summary>
    public CancellationToken TimeoutToken => _timeout.Token;

    public void Dispose()
    {
        _linked.Dispose();
        _timeout.Dispose();
    }
}
