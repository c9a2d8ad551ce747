/*
 * Decides whether a user's sign-in method may be used when the directory account state store marks
 * it unusable, by asking the method's directory provider directly at most once per method per
 * hour. IsUsableAsync trusts stored state first, then takes a throttle slot through TryStartCheck,
 * then queries the provider with a short timeout, and records a successful sign-in only on an
 * active verdict. The map of check start times is shared by all callers under _checksLock, and
 * InvalidateCache empties it.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AccountStatusRecheckService : ICacheThings
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RecheckTimeout = TimeSpan.FromSeconds(5);

    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    private readonly IMultiMethodSignInRecorder _signInRecorder;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AccountStatusRecheckService> _logger;
    private readonly Lock _checksLock = new();

    /// <summary>
    /// Start time of the last on-demand check for each method type and external key, as
    /// TimeProvider timestamps; entries older than RecheckInterval are pruned lazily when a new
    /// check starts.
    /// </summary>
    private readonly Dictionary<(string MethodType, string ExternalKey), long> _checkStartTimestamps = new();

    public AccountStatusRecheckService(
        AuthMethodRegistry authMethodRegistry,
        DirectoryAccountStateDatabase directoryAccountStateDatabase,
        IMultiMethodSignInRecorder signInRecorder,
        TimeProvider timeProvider,
        ILogger<AccountStatusRecheckService> logger)
    {
        _authMethodRegistry = authMethodRegistry;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _signInRecorder = signInRecorder;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<bool> IsUsableAsync(ServerUser user, ServerUserAuthMethod method, CancellationToken cancellationToken)
    {
        var state = await _directoryAccountStateDatabase.GetAsync(method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);
        // A missing state record counts as usable, so only methods explicitly marked unusable
        // reach the recheck.
        if (state?.IsUsable ?? true)
        {
            return true;
        }

        // Only providers implementing the directory interface can be asked; other method types
        // stay unusable.
        if (_authMethodRegistry.FindProvider(method.MethodType) is not IDirectoryAuthMethodProvider provider)
        {
            return false;
        }

        // Throttled: if this method was checked at 10:00 and is asked about again at 10:30, the
        // second call returns false without contacting the provider.
        if (!TryStartCheck(method.MethodType, method.ExternalKey))
        {
            return false;
        }

        var isActive = await IsActiveByAuthorityAsync(provider, user, method, cancellationToken).ConfigureAwait(false);
        if (!isActive)
        {
            return false;
        }

        // Usability then depends on the recorder returning a user; a null result keeps the method
        // unusable.
        var refreshedUser = await _signInRecorder.RecordSuccessfulSignInAsync(user.UserId, method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);
        return refreshedUser != null;
    }

    /// <summary>
    /// Drops all throttle entries so the next IsUsableAsync call for any method may query its
    /// provider at once.
    /// </summary>
    public void InvalidateCache()
    {
        using var _ = _checksLock.EnterScope();
        _checkStartTimestamps.Clear();
    }

    private async Task<bool> IsActiveByAuthorityAsync(
        IDirectoryAuthMethodProvider provider,
        ServerUser user,
        ServerUserAuthMethod method,
        CancellationToken cancellationToken)
    {
        // The linked source is cancelled by either the caller's token or RecheckTimeout, whichever
        // comes first.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCts.CancelAfter(RecheckTimeout);

        // The exception filter lets cancellation by the caller propagate, while the timeout and
        // any provider error are logged and treated as inactive.
        try
        {
            // WaitAsync also bounds the wait if the provider does not observe the token itself.
            var result = await provider.CheckAccountAsync(method, linkedCts.Token)
                .WaitAsync(linkedCts.Token)
                .ConfigureAwait(false);
            // Only the exact status "active" counts; a null result or verdict yields false.
            return result?.Verdict?.Status == "active";
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "On-demand account check failed for user {UserId}, method {MethodType}.", user.UserId, method.MethodType);
            return false;
        }
    }

    private bool TryStartCheck(string methodType, string externalKey)
    {
        using var _ = _checksLock.EnterScope();

        var now = _timeProvider.GetTimestamp();
        // A recent start blocks a new check; holding the lock while checking and recording the
        // start gives concurrent callers for one method a single slot.
        if (_checkStartTimestamps.TryGetValue((methodType, externalKey), out var startTimestamp) && IsWithinInterval(startTimestamp, now))
        {
            return false;
        }

        // Pruning runs only when a slot is granted, which keeps the map limited to methods checked
        // within the last hour.
        RemoveExpiredChecks(now);
        _checkStartTimestamps[(methodType, externalKey)] = now;
        return true;
    }

    private void RemoveExpiredChecks(long now)
    {
        foreach (var check in _checkStartTimestamps)
        {
            if (!IsWithinInterval(check.Value, now))
            {
                _checkStartTimestamps.Remove(check.Key);
            }
        }
    }

    /// <summary>
    /// The TimeProvider computes the elapsed time between the two timestamps, so a substituted
    /// TimeProvider controls the throttle window.
    /// </summary>
    private bool IsWithinInterval(long startTimestamp, long endTimestamp)
    {
        return _timeProvider.GetElapsedTime(startTimestamp, endTimestamp) < RecheckInterval;
    }
}
