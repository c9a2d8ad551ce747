/*
 * Wraps the shared document database for Notification documents and publishes each completed save
 * or delete through a Rx Subject as before/after pairs. A write that throws publishes nothing.
 * Configure registers the mapping: Id is not stored in the document body and is taken back from
 * the write's metadata.
 */
using System.Globalization;
using System.Reactive.Subjects;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// The notifications, as Notification documents (id from the sequence, owner: the user, key: the notification key).
/// Publishes every write.
/// </summary>
public sealed class NotificationDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase, IObservable<NotificationsSaved>, IDisposable
{
    private readonly Subject<NotificationsSaved> _saved = new();

    /// <summary>
    /// Each filter applies only when it is given, so a null user and key return every notification.
    /// </summary>
    public async Task<Notification[]> GetAsync(int? userId, string key, CancellationToken cancellationToken)
    {
        var query = DocumentQuery.All;
        if (userId != null)
        {
            query = query.WithOwner(Format(userId.Value));
        }

        if (key != null)
        {
            query = query.WithKeys(key);
        }

        return await documentDatabase.GetAsync<Notification>(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Publishes one pair with the given before state and the saved result.
    /// </summary>
    public async Task<Notification> SaveAsync(Notification notification, Notification before, CancellationToken cancellationToken)
    {
        // Id 0 marks a new notification, which is created. Any other id updates the existing
        // document.
        var saved = notification.Id == 0
            ? await documentDatabase.CreateAsync(notification, cancellationToken).ConfigureAwait(false)
            : await documentDatabase.UpdateAsync(notification, cancellationToken).ConfigureAwait(false);
        // A Subject calls its observers synchronously, so they run before this method returns.
        _saved.OnNext(new NotificationsSaved([new NotificationSaved(before, saved)]));
        return saved;
    }

    public async Task DeleteAsync(Notification[] notifications, CancellationToken cancellationToken)
    {
        // Empty input neither deletes anything nor publishes an event.
        if (notifications.Length == 0)
        {
            return;
        }

        // Ids are formatted with the invariant culture, matching how the ids are parsed back after
        // a write.
        await documentDatabase.DeleteAsync<Notification>(DocumentQuery.All.WithIds(notifications.Select(n => Format(n.Id)).ToArray()), cancellationToken)
            .ConfigureAwait(false);
        // Deleted notifications are published with a null after state.
        _saved.OnNext(new NotificationsSaved(notifications.Select(n => new NotificationSaved(n, null)).ToArray()));
    }

    public IDisposable Subscribe(IObserver<NotificationsSaved> observer) => _saved.Subscribe(observer);

    public void Dispose() => _saved.Dispose();

    void IDocumentDatabase.Configure()
    {
        // Id 0 maps to no id so the database assigns one. After a write, the metadata id is parsed
        // back into Id with the invariant culture, so "42" becomes 42.
        documentDatabase.Configure(DocumentConfiguration.Create<Notification>()
            .SetDocumentType("Notification")
            .SetId(n => n.Id == 0 ? null : n.Id)
            .SetOwner(n => n.UserId)
            .SetComputedKey(n => n.Key)
            .DoNotSerialize(n => n.Id)
            .SetUpdateDocumentMetadata((n, dm) => n with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
    }

    private static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);
}
