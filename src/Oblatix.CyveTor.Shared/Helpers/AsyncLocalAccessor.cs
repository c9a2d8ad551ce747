namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>
/// A value that flows with the async context: <see cref="CreateScope"/> sets it until the scope is disposed; outside
/// any scope it is the default.
/// </summary>
public sealed class AsyncLocalAccessor<T>(Func<T?> getDefault) where T : class
{
    private readonly AsyncLocal<T?> _value = new();

    public T? Value => _value.Value ?? getDefault();

    public IDisposable CreateScope(T value)
    {
        var previous = _value.Value;
        _value.Value = value;
        return new Disposable(() => _value.Value = previous);
    }
}
