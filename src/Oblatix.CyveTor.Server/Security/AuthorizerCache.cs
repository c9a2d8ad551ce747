/*
 * Holds one token task per user and default role id, shared by concurrent callers, until any role
 * change clears them all.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The authorization tokens made for users, until roles change.
/// </summary>
public class AuthorizerCache : ICacheThingsAsync
{
    /// <summary>
    /// Storing the task lets callers await a token that is still being built; a faulted task stays
    /// until the next clear.
    /// </summary>
    private readonly ConcurrentDictionary<(AuthorizationUser User, int DefaultRoleId), Task<AuthorizationToken>> _tokens = new();

    /// <summary>
    /// Under a race GetOrAdd may call createToken more than once, but only one task is stored and
    /// returned.
    /// </summary>
    public Task<AuthorizationToken> GetOrAddAsync(AuthorizationUser user, int defaultRoleId, Func<Task<AuthorizationToken>> createToken) =>
        _tokens.GetOrAdd((user, defaultRoleId), _ => createToken());

    public Task InvalidateCacheAsync(CancellationToken cancellationToken)
    {
        _tokens.Clear();
        return Task.CompletedTask;
    }
}
