/*
 * Forwards saved-notification batches to clients as server-sent events. Start subscribes once to
 * the injected observable. Each saved notification in a batch then sends one
 * NotificationsSavedEvent to its user, so a batch with three notifications of one user sends that
 * user three events. Dispose ends the subscription.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ipc;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Services;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationsSavedService : IDisposable
{
    private readonly ISseSender _sseSender;

    private readonly IObservable<NotificationsSaved> _notificationsSavedObservable;

    private IDisposable? _notificationsSavedSubscription;

    public NotificationsSavedService(
        ISseSender sseSender,
        IObservable<NotificationsSaved> notificationsSavedObservable)
    {
        _sseSender = sseSender;
        _notificationsSavedObservable = notificationsSavedObservable;
    }

    public void Start()
    {
        // A second Start throws rather than subscribing twice, which would send every event twice.
        if (_notificationsSavedSubscription != null)
        {
            throw new InvalidOperationException("NotificationsSavedService already started");
        }

        _notificationsSavedSubscription = _notificationsSavedObservable.Subscribe(OnNotificationsSaved);
    }

    private void OnNotificationsSaved(NotificationsSaved notificationsSaved)
    {
        foreach (var notificationSaved in notificationsSaved.Notifications)
        {
            // The user id from before the save is preferred, and the saved version supplies it
            // when there is no earlier one.
            var userId = notificationSaved.NotificationBeforeSave?.UserId ??
                         notificationSaved.NotificationAfterSave.UserId;
            _sseSender.Send(userId, new NotificationsSavedEvent());
        }
    }

    public void Dispose()
    {
        _notificationsSavedSubscription?.Dispose();
    }
}
