/*
 * Keeps ServerUser records in a document database as "User" documents, with the user id as the
 * document id and "type:key" as a computed key. It publishes a UsersSaved event carrying each
 * user's state before and after every save, batch update and delete. GetAsync filters by a
 * UserDatabaseQuery, while the id-based readers also return archived and deleted users. Deletes of
 * one id run under a per-id async lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive.Subjects;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The users, as User documents (id: the user id from the sequence; key: type and key). Publishes every save.
/// </summary>
public sealed class UserDatabase(DocumentDatabase documentDatabase) : IUserDatabase, IObservable<UsersSaved>, IDocumentDatabase, IDisposable
{
    /// <summary>
    /// Rx subject: OnNext calls the subscribed observers synchronously, on the thread that did the
    /// write.
    /// </summary>
    private readonly Subject<UsersSaved> _saved = new();
    private readonly ConcurrentDictionary<int, AsyncLock> _deleteLocks = new();

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        var documentQuery = DocumentQuery.All;
        if (query.UserIds != null)
        {
            documentQuery = documentQuery.WithIds(query.UserIds.Select(Format).ToArray());
        }

        // Matches only when the nullable tuple has a value; ("MultiMethod", "a1") looks up the key
        // "MultiMethod:a1".
        if (query.TypeAndKey is var (userType, userKey))
        {
            documentQuery = documentQuery.WithKeys(Key(userType, userKey));
        }

        // Archived and deleted users are filtered after loading; with the defaults, archived users
        // stay and users marked deleted are dropped.
        return await documentDatabase.GetAsync<ServerUser>(documentQuery, cancellationToken)
            .Where(u => (query.IncludeArchived || u.ActiveStatus != UserActiveStatus.Archived) && (query.IncludeMarkedAsDeleted || !u.Deleted))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike GetAsync with All, this keeps users marked as deleted.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<ServerUser>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        await documentDatabase.GetAsync<ServerUser>(DocumentQuery.All.WithIds(userIds.Select(Format).ToArray()), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken) =>
        (await GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault();

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        // UserId 0 means the user was never stored, so it is created (SetId in Configure turns 0
        // into no id) and there is no previous state to read.
        var before = user.UserId == 0 ? null : await GetUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        var saved = user.UserId == 0
            ? await documentDatabase.CreateAsync(user, cancellationToken).ConfigureAwait(false)
            : await documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
        // Raised only after the write returns, so a failed write publishes nothing.
        _saved.OnNext(new UsersSaved([new UserSaved(before, saved)]));
        return saved;
    }

    public async Task UpdateBatchAsync(ServerUser[] users, CancellationToken cancellationToken)
    {
        // Before states are keyed by id; a user that is not found gets a null before state through
        // GetValueOrDefault.
        var before = (await GetUsersAsync(cancellationToken, users.Select(u => u.UserId).ToArray()).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        var saved = await documentDatabase.ExecuteBatchAsync(users.Select(u => (DocumentOperation.Update, u)).ToArray(), cancellationToken).ConfigureAwait(false);
        _saved.OnNext(new UsersSaved(saved.Select(u => new UserSaved(before.GetValueOrDefault(u.UserId), u)).ToArray()));
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The lock is held across the read, the delete and the event, so two deletes of one id do
        // not interleave.
        using var deleteLock = await LockDeleteAsync(userId, cancellationToken).ConfigureAwait(false);
        var before = await GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        await documentDatabase.DeleteAsync<ServerUser>(DocumentQuery.All.WithIds(Format(userId)), cancellationToken).ConfigureAwait(false);
        // After is null for a delete; before is null where the user was already gone.
        _saved.OnNext(new UsersSaved([new UserSaved(before, null)]));
    }

    public Task<IDisposable> LockDeleteAsync(int userId, CancellationToken cancellationToken) =>
        _deleteLocks.GetOrAdd(userId, _ => new AsyncLock()).LockAsync(cancellationToken);

    public IDisposable Subscribe(IObserver<UsersSaved> observer) => _saved.Subscribe(observer);

    public void Dispose() => _saved.Dispose();

    void IDocumentDatabase.Configure()
    {
        // UserId and Timestamp are kept out of the body and rebuilt from the document's id and
        // timestamp by the metadata callback. The timestamp callback turns the current timestamp
        // into its Next, or starts a new sequence where there is none.
        documentDatabase.Configure(DocumentConfiguration.Create<ServerUser>()
            .SetDocumentType("User")
            .SetId(u => u.UserId == 0 ? null : u.UserId)
            .SetComputedKey(u => Key(u.UserType, u.UserKey))
            .DoNotSerialize(u => u.UserId)
            .SetComputedTimestamp(u => u.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(u => u.Timestamp)
            .SetUpdatedUtcTime(u => u.UpdatedUtcTime, serialize: false)
            .SetUpdateDocumentMetadata((u, dm) => u with
            {
                UserId = int.Parse(dm.Id, CultureInfo.InvariantCulture),
                Timestamp = RandomSequence.Parse(dm.Timestamp!),
                UpdatedUtcTime = dm.UpdatedUtcTime
            }));
    }

    private static string Key(string userType, string userKey) => userType + ":" + userKey;

    /// <summary>
    /// Invariant culture keeps ids as plain digits, the form that int.Parse reads back in
    /// Configure.
    /// </summary>
    private static string Format(int userId) => userId.ToString(CultureInfo.InvariantCulture);
}
