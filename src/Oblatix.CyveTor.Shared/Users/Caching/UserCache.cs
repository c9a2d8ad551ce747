/*
 * Keeps the users not marked deleted in a dictionary guarded by one lock. StartAsync replaces the
 * dictionary with a full database read, and each save notification then adds, replaces or removes
 * entries. The subscription is made in the constructor, so saves can arrive before the start read,
 * and the full read then overwrites what they wrote. Callers that need the data wait on
 * WaitUntilPopulatedAsync, which completes after that first read.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.Users.Caching;

/// <summary>
/// The users (not those marked as deleted) in memory, for lookups on every request: read at start, then kept up to
/// date from the user database's saves. Lookups before it is read give null.
/// </summary>
public sealed class UserCache : IStartupService, IDisposable
{
    private readonly IUserDatabase _userDatabase;
    private readonly IDisposable _subscription;
    private readonly TaskCompletionSource _populated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _syncRoot = new();
    private Dictionary<int, ServerUser> _users = [];

    public UserCache(IUserDatabase userDatabase, IObservable<UsersSaved> usersSaved)
    {
        _userDatabase = userDatabase;
        _subscription = usersSaved.Subscribe(OnUsersSaved);
    }

    public ServerUser[] Users
    {
        get
        {
            lock (_syncRoot)
            {
                // Returns a copy, so callers can enumerate it while saves change the dictionary.
                return _users.Values.ToArray();
            }
        }
    }

    public ServerUser? Get(int userId)
    {
        lock (_syncRoot)
        {
            return _users.GetValueOrDefault(userId);
        }
    }

    /// <summary>
    /// Scans a copy of all users. SingleOrDefault throws where two users share the key.
    /// </summary>
    public ServerUser? GetByUserKey(string userKey) => Users.SingleOrDefault(u => u.UserKey == userKey);

    public ServerUser? GetByAccessToken(string encryptedToken) => Users.FirstOrDefault(u => u.Token == encryptedToken);

    public ServerUser? GetByMethod(string methodType, string externalKey) =>
        Users.FirstOrDefault(u => u.AuthMethods?.Any(m => m.MethodType == methodType && m.ExternalKey == externalKey) == true);

    public Task WaitUntilPopulatedAsync(CancellationToken cancellationToken) => _populated.Task.WaitAsync(cancellationToken);

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        lock (_syncRoot)
        {
            _users = users.Where(u => !u.Deleted).ToDictionary(u => u.UserId);
        }

        // TrySetResult lets a second start run without throwing.
        _populated.TrySetResult();
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void Dispose() => _subscription.Dispose();

    private void OnUsersSaved(UsersSaved usersSaved)
    {
        lock (_syncRoot)
        {
            foreach (var change in usersSaved.Changes)
            {
                // A user saved as deleted, or a change with no after-save state, removes the
                // entry. A change with neither state does nothing.
                if (change.UserAfterSave is { Deleted: false } user)
                {
                    _users[user.UserId] = user;
                }
                else if ((change.UserAfterSave ?? change.UserBeforeSave) is { } removed)
                {
                    _users.Remove(removed.UserId);
                }
            }
        }
    }
}
