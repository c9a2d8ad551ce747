using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared;

public static class SafeSubscribeExtensions
{
    /// <summary>
    /// Subscribes so that an exception thrown by the handler is logged instead of ending the subscription.
    /// </summary>
    public static IDisposable SafeSubscribe<T>(this IObservable<T> source, Action<T> onNext) =>
        source.Subscribe(value =>
        {
            try
            {
                onNext(value);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        });
}
