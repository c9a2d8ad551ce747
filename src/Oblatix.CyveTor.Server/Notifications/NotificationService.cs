/*
 * Stores notifications through NotificationDatabase, one row per recipient and key. CreateAsync
 * first resolves the recipients: the given user, or every member of the administrator server role.
 * Then, holding a lock on recipient and key, it reads any existing row and saves a new one that
 * keeps that row's id and creation time. Reading, marking as read and deleting for one user all
 * start from GetAllForUserAsync, and each change passes the previous row to SaveAsync along with
 * the new one. CollectGarbageAsync deletes stale rows and, on a first run, turns the in-progress
 * rows that remain into canceled ones; it logs its errors instead of throwing them unless
 * cancellation was requested.
 */
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// Creates and reads the notifications the web client shows. A user notification goes to its user, a system one to
/// every administrator; creating one with the key of an existing one replaces it (an in-progress notification becomes
/// its success, error or cancellation). Old notifications are removed by <see cref="CollectGarbageAsync"/>.
/// </summary>
public class NotificationService(
    NotificationDatabase notificationDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TimeProvider timeProvider,
    ILogger<NotificationService> logger)
{
    /// <summary>
    /// CollectGarbageAsync deletes rows whose UpdatedUtcTime is earlier than now minus these 30
    /// days; a row updated exactly 30 days ago is kept.
    /// </summary>
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromDays(30);

    /// <summary>
    /// CreateAsync locks on keys such as "5:export" (recipient id, colon, notification key), so the
    /// read of the existing row and its save happen together for one recipient's notification,
    /// while other recipients or keys get other locks.
    /// </summary>
    private readonly AsyncLockWithKey _keyLock = new(false);

    public async Task CreateAsync(CreateNotification notification, CancellationToken cancellationToken)
    {
        // With no UserId the notification is copied to each current administrator; if the role has
        // no members, nothing is saved.
        int[] userIds = notification.UserId is { } userId
            ? [userId]
            : await serverRoleDatabase.GetServerRoleMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken).ConfigureAwait(false);

        foreach (var recipientId in userIds)
        {
            using var keyLock = await _keyLock.LockAsync($"{recipientId}:{notification.Key}", cancellationToken).ConfigureAwait(false);
            // Only the first row found for this recipient and key is treated as the one to
            // replace.
            var existing = (await notificationDatabase.GetAsync(recipientId, notification.Key, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault();
            var now = timeProvider.GetUtcNow().UtcDateTime;
            // Id 0 stands for a new row. A replacement keeps the existing id and creation time,
            // takes now as its update time, and is set as new (true) again, so it shows as unread.
            await notificationDatabase.SaveAsync(
                new Notification(
                    existing?.Id ?? 0,
                    recipientId,
                    notification.Key,
                    notification.Type,
                    notification.Url,
                    notification.CancelKey,
                    notification.ContentTranslationKey,
                    notification.TranslationValues,
                    notification.Data,
                    true,
                    existing?.CreatedUtcTime ?? now,
                    now),
                existing,
                cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<Notification[]> GetAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        notificationDatabase.GetAsync(userId, null, cancellationToken);

    public async Task<bool> NotificationExistsAsync(string key, CancellationToken cancellationToken) =>
        (await notificationDatabase.GetAsync(null, key, cancellationToken).ConfigureAwait(false)).Length > 0;

    public async Task MarkAsReadForUser(int userId, int[] notificationIds, CancellationToken cancellationToken)
    {
        var notifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        // Ids that do not belong to this user, or whose rows are already read, are skipped, so one
        // user cannot mark another user's notifications.
        foreach (var notification in notifications.Where(n => n.IsNew && notificationIds.Contains(n.Id)))
        {
            await notificationDatabase.SaveAsync(notification with { IsNew = false }, notification, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        var notifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        await notificationDatabase.DeleteAsync(notifications, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the notifications not updated within the retention period. On the first run after a start, the
    /// in-progress notifications are left from tasks that ended with the previous run, so they become canceled ones.
    /// </summary>
    public async Task CollectGarbageAsync(bool isFirstRun, CancellationToken cancellationToken)
    {
        try
        {
            var notifications = await notificationDatabase.GetAsync(null, null, cancellationToken).ConfigureAwait(false);
            // The cut-off for both steps below: rows updated before it are deleted, and rows at or
            // after it are kept.
            var oldestKept = timeProvider.GetUtcNow().UtcDateTime - RetentionPeriod;
            await notificationDatabase.DeleteAsync(notifications.Where(n => n.UpdatedUtcTime < oldestKept).ToArray(), cancellationToken)
                .ConfigureAwait(false);

            if (isFirstRun)
            {
                // This loop works on the list read before the delete, so it repeats the cut-off to
                // skip the rows just removed; CancelKey is cleared because a canceled notification
                // has nothing left to cancel.
                foreach (var notification in notifications.Where(n => n.UpdatedUtcTime >= oldestKept && n.Type == NotificationType.InProgress))
                {
                    await notificationDatabase.SaveAsync(
                        notification with { Type = NotificationType.Canceled, CancelKey = null, UpdatedUtcTime = timeProvider.GetUtcNow().UtcDateTime },
                        notification,
                        cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogError(e, "Error while collecting old notifications");
        }
    }
}
