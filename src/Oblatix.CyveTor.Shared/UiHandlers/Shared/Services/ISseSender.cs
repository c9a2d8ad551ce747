namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Services;

/// <summary>
/// Pushes an event to a user's open browser pages (server-sent events).
/// </summary>
public interface ISseSender
{
    void Send(int userId, object serverEvent);
}
