namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>
/// Runs the action once, when disposed.
/// </summary>
public sealed class Disposable(Action dispose) : IDisposable
{
    private int _disposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            dispose();
        }
    }
}
