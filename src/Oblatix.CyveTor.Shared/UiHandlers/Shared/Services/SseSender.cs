using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Services;

/// <summary>
/// Sends server events to the event streams that users' browser pages hold open; an event for a user without an open
/// page is dropped.
/// </summary>
public class SseSender : ISseSender
{
    private readonly ConcurrentDictionary<int, ConcurrentDictionary<Channel<object>, bool>> _streamsByUser = new();

    public void Send(int userId, object serverEvent)
    {
        if (_streamsByUser.TryGetValue(userId, out var streams))
        {
            foreach (var stream in streams.Keys)
            {
                stream.Writer.TryWrite(serverEvent);
            }
        }
    }

    /// <summary>
    /// Opens a stream of the user's events; it ends when the token is cancelled.
    /// </summary>
    public async IAsyncEnumerable<object> ReadAsync(int userId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var stream = Channel.CreateUnbounded<object>();
        var streams = _streamsByUser.GetOrAdd(userId, _ => new ConcurrentDictionary<Channel<object>, bool>());
        streams[stream] = true;
        try
        {
            await foreach (var serverEvent in stream.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return serverEvent;
            }
        }
        finally
        {
            streams.TryRemove(stream, out _);
        }
    }
}
