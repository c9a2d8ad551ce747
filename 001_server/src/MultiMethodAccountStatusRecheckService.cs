using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Asks the directory again, at most once per hour per identity, whether an account
/// whose cached state is not usable has become active.
/// </summary>
public class AccountStatusRecheckService : ICacheThings
{
	private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(1);
	private static readonly TimeSpan RecheckTimeout = TimeSpan.FromSeconds(5);

	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
	private readonly IMultiMethodSignInRecorder _signInRecorder;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<AccountStatusRecheckService> _logger;
	/// <summary>
	/// Guards _checkStartTimestamps, which concurrent sign-ins read and write.
	/// </summary>
	private readonly Lock _checksLock = new();
	private readonly Dictionary<(string MethodType, string ExternalKey), long> _checkStartTimestamps = [];

	/// <summary>Creates the service with the registry, durable state cache, sign-in recorder, clock, and logger.</summary>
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

	/// <summary>
	/// Returns whether the authenticated identity still resolves to a usable account.
	/// </summary>
	public async Task<bool> IsUsableAsync(ServerUser user, ServerUserAuthMethod method, CancellationToken cancellationToken)
	{
		var cached = await _directoryAccountStateDatabase.GetAsync(method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);
		// A missing cache entry counts as usable; only an entry cached as not usable leads to a
		// directory recheck.
		if (cached?.IsUsable ?? true)
		{
			return true;
		}

		// Only directory-backed providers can be asked, and at most one check per identity may
		// start within the interval.
		if (_authMethodRegistry.FindProvider(method.MethodType) is not IDirectoryAuthMethodProvider provider
			|| !TryStartCheck(method.MethodType, method.ExternalKey))
		{
			return false;
		}

		var isActive = await IsActiveByAuthorityAsync(provider, user, method, cancellationToken).ConfigureAwait(false);
		if (!isActive)
		{
			return false;
		}

		// The sign-in must be recorded for a user before the account counts as usable.
		var resolved = await _signInRecorder.RecordSuccessfulSignInAsync(user.UserId, method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);
		return resolved != null;
	}

	/// <summary>Clears the in-memory check log.</summary>
	public void InvalidateCache()
	{
		using var scope = _checksLock.EnterScope();
		_checkStartTimestamps.Clear();
	}

	private async Task<bool> IsActiveByAuthorityAsync(IDirectoryAuthMethodProvider provider, ServerUser user, ServerUserAuthMethod method, CancellationToken cancellationToken)
	{
		try
		{
			// The directory call is bounded so sign-in does not wait on it for longer than five seconds.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeout.CancelAfter(RecheckTimeout);
			// WaitAsync ends the wait at the timeout even if the provider ignores the token.
			var lookup = await provider.CheckAccountAsync(method, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
			return lookup?.Verdict?.Status == "active";
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			_logger.LogWarning(exception, "On-demand account check failed for user {UserId}, method {MethodType}.", user.UserId, method.MethodType);
			return false;
		}
	}

	/// <summary>
	/// The start time is recorded before the directory answers, so a failed or inactive result also
	/// blocks another check for an hour.
	/// </summary>
	private bool TryStartCheck(string methodType, string externalKey)
	{
		using var scope = _checksLock.EnterScope();
		var now = _timeProvider.GetTimestamp();
		var key = (methodType, externalKey);
		if (_checkStartTimestamps.TryGetValue(key, out var started) && IsWithinInterval(started, now))
		{
			return false;
		}

		// Expired entries are pruned only when a new check starts, which bounds the dictionary by
		// identities checked within the last hour.
		RemoveExpiredChecks(now);
		_checkStartTimestamps[key] = now;
		return true;
	}

	private void RemoveExpiredChecks(long now)
	{
		foreach (var entry in _checkStartTimestamps)
		{
			if (!IsWithinInterval(entry.Value, now))
			{
				_checkStartTimestamps.Remove(entry.Key);
			}
		}
	}

	private bool IsWithinInterval(long started, long now)
	{
		// Uses monotonic timestamps, so clock changes do not matter; a check started 59 minutes
		// ago still blocks, one started 60 minutes ago does not.
		return _timeProvider.GetElapsedTime(started, now) < RecheckInterval;
	}
}
