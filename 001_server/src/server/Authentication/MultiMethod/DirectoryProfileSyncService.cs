/*
 * Keeps the profiles and account states of directory-backed sign-in methods in step with an
 * external directory, for MultiMethod users. Per-user work (sign-in sync, explicit sync,
 * background result application and block clearing) is serialized by a lock keyed on the user id.
 * Whole-provider background runs are serialized by a separate lock, and their outcome is recorded
 * per method type in a dictionary that has its own lock. Each lookup, single or bulk, goes through
 * ApplyLookupAsync, which saves the account state first and then calls SaveProfileAsync.
 * SaveProfileAsync copies the name and email into the user when this method is their source, and
 * it refuses emails that another user already holds. Background runs share one
 * ProfileEmailSnapshot, so email availability is checked in memory and updated as each user is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class DirectoryProfileSyncService : IMultiMethodSignInRecorder
{
	/// <summary>
	/// Deadline for a lookup requested directly, when onlyIfNeverAttempted is false. Sign-in uses
	/// the shorter deadline below.
	/// </summary>
	private static readonly TimeSpan ExplicitLookupTimeout = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan SignInLookupTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// A blocked account with a null or notFound reason is left out of background runs once its
	/// status is older than this. Blocked 8 days before the run it is skipped; blocked 3 days
	/// before it is still looked up.
	/// </summary>
	private static readonly TimeSpan MissingAccountCheckPeriod = TimeSpan.FromDays(7);

	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly IUserDatabase _userDatabase;
	private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
	private readonly NotificationService _notificationService;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<DirectoryProfileSyncService> _logger;
	/// <summary>
	/// Keyed by the user id as a string, so different users sync in parallel while updates for one
	/// user take turns.
	/// </summary>
	private readonly AsyncLockWithKey _syncLock = new(true);
	/// <summary>
	/// Allows only one bulk run at a time, for all method types together.
	/// </summary>
	private readonly AsyncLock _backgroundSyncLock = new();
	private readonly Lock _lastRunResultsLock = new();
	/// <summary>
	/// Holds the latest run outcome per method type; it is read and written only under
	/// _lastRunResultsLock.
	/// </summary>
	private readonly Dictionary<string, DirectorySyncRunResult> _lastRunResultsByMethodType = new();

	public DirectoryProfileSyncService(AuthMethodRegistry authMethodRegistry, IUserDatabase userDatabase, DirectoryAccountStateDatabase directoryAccountStateDatabase, NotificationService notificationService, TimeProvider timeProvider, ILogger<DirectoryProfileSyncService> logger)
	{
		_authMethodRegistry = authMethodRegistry;
		_userDatabase = userDatabase;
		_directoryAccountStateDatabase = directoryAccountStateDatabase;
		_notificationService = notificationService;
		_timeProvider = timeProvider;
		_logger = logger;
	}

	/// <summary>
	/// Returns null when no run has completed or failed for this method type.
	/// </summary>
	public DirectorySyncRunResult? GetLastRunResult(string methodType)
	{
		using var runResultsScope = _lastRunResultsLock.EnterScope();

		return _lastRunResultsByMethodType.GetValueOrDefault(methodType);
	}

	/// <summary>
	/// Keeps the completion and attempt times and drops only the error. Does nothing when there is
	/// no entry.
	/// </summary>
	public void ClearLastRunError(string methodType)
	{
		using var runResultsScope = _lastRunResultsLock.EnterScope();

		if (_lastRunResultsByMethodType.TryGetValue(methodType, out var result))
			_lastRunResultsByMethodType[methodType] = result with { Error = null };
	}

	/// <summary>
	/// Returns null when the user is missing, deleted, not MultiMethod, or not linked to this type
	/// and key. A successful sign-in lifts a non-usable account state back to active.
	/// </summary>
	public async Task<ServerUser?> RecordSuccessfulSignInAsync(int userId, string methodType, string externalKey, CancellationToken cancellationToken)
	{
		var user = await FindSignedInUserAsync(userId, methodType, externalKey, cancellationToken).ConfigureAwait(false);
		if (user == null)
			return null;

		// The first read happens without the lock, so the common usable or stateless case never
		// waits on the per-user lock.
		var state = await _directoryAccountStateDatabase.GetAsync(methodType, externalKey, cancellationToken).ConfigureAwait(false);
		if (state == null || state.IsUsable)
			return user;

		using var syncScope = await _syncLock.LockAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

		// The state is read again under the lock, because another holder may have changed it while
		// this call waited.
		state = await _directoryAccountStateDatabase.GetAsync(methodType, externalKey, cancellationToken).ConfigureAwait(false);
		if (state == null || state.IsUsable)
			return user;

		var attemptTime = _timeProvider.GetUtcDateTimeNow();
		try
		{
			// A concurrency conflict is only logged, and the user is still returned as signed in.
			await _directoryAccountStateDatabase.SaveAsync(state.UpdateAccountStatus("active", null, attemptTime), cancellationToken).ConfigureAwait(false);
		}
		catch (DBConcurrencyException exception)
		{
			_logger.LogWarning(exception, "Could not clear the block of user {UserId}, method {MethodType}.", userId, methodType);
		}

		return user;
	}

	private async Task<ServerUser?> FindSignedInUserAsync(int userId, string methodType, string externalKey, CancellationToken cancellationToken)
	{
		var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
		if (user == null || user.Deleted || user.UserType != ServerUserType.MultiMethod)
			return null;

		// A null AuthMethods list counts as not linked. Both the type and the key must match.
		var isLinked = user.AuthMethods?.Any(candidate => candidate.MethodType == methodType && candidate.ExternalKey == externalKey) ?? false;

		return isLinked ? user : null;
	}

	/// <summary>
	/// On failure the run keeps the previous completion time, stores the new attempt time and the
	/// error, then rethrows. Caller cancellation leaves the last result as it was.
	/// </summary>
	public async Task SyncAllAsync(string methodType, CancellationToken cancellationToken)
	{
		var provider = _authMethodRegistry.GetDirectoryProvider(methodType);

		using var backgroundLockScope = await _backgroundSyncLock.LockAsync(cancellationToken).ConfigureAwait(false);

		var attemptTime = _timeProvider.GetUtcDateTimeNow();
		bool isUnavailable;

		try
		{
			isUnavailable = await SyncLinkedAccountsAsync(provider, attemptTime, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			using var unavailableRunResultsScope = _lastRunResultsLock.EnterScope();

			_lastRunResultsByMethodType[methodType] = new DirectorySyncRunResult(
				_lastRunResultsByMethodType.GetValueOrDefault(methodType)?.CompletedUtcTime,
				attemptTime,
				GetSyncError(exception, cancellationToken));
			throw;
		}

		var completedTime = _timeProvider.GetUtcDateTimeNow();

		// A run in which some lookups were unreachable still counts as completed, but it carries
		// the "unreachable" error.
		var result = new DirectorySyncRunResult(completedTime, attemptTime, isUnavailable ? "unreachable" : null);

		using var lastRunResultsScope = _lastRunResultsLock.EnterScope();

		_lastRunResultsByMethodType[methodType] = result;
	}

	/// <summary>
	/// Only blocked accounts with a null or notFound reason can be skipped. Every other status or
	/// reason is always looked up.
	/// </summary>
	private static bool IsSkippedByRun(DirectoryAccountState state, DateTime runAttemptUtcTime)
	{
		if (state is
		    {
			    AccountStatus: "blocked",
			    AccountStatusReason: null or "notFound"
		    })
		{
			return runAttemptUtcTime - state.AccountStatusChangedUtcTime > MissingAccountCheckPeriod;
		}

		return false;
	}

	private async Task<bool> SyncLinkedAccountsAsync(IDirectoryAuthMethodProvider provider, DateTime attemptTime, CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		// The whole run fails if any user is not MultiMethod.
		if (users.Any(user => user.UserType != ServerUserType.MultiMethod))
			throw new InvalidOperationException("Directory profile synchronization requires MultiMethod users.");

		var states = await _directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// Keys must be unique, because a repeated (MethodType, ExternalKey) pair makes
		// ToDictionary throw and fails the run.
		var statesByAccount = states.ToDictionary(state => (state.MethodType, state.ExternalKey));

		var profileEmails = new ProfileEmailSnapshot(users);

		var targets = new List<BackgroundSyncTarget>();

		foreach (var user in users)
		{
			// SingleOrDefault throws if a user has two methods of this type, which ends the run.
			var method = user.AuthMethods?.SingleOrDefault(m => m.MethodType == provider.MethodType);
			if (method == null)
				continue;

			// An account with no stored state gets a new state object for the skip check and the
			// later save.
			var state = statesByAccount.GetValueOrDefault((method.MethodType, method.ExternalKey)) ?? DirectoryAccountState.CreateNew(method.MethodType, method.ExternalKey);

			if (IsSkippedByRun(state, attemptTime))
				continue;

			targets.Add(new(user.UserId, method, state));
		}

		// With no targets the directory is not called, and the run is recorded as completed
		// without error.
		if (targets.Count == 0)
			return false;

		return await SyncProviderAsync(provider, targets.ToArray(), profileEmails, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Syncs only when no attempt was ever recorded. Failures other than caller cancellation are
	/// logged, and the unchanged user is returned so sign-in proceeds.
	/// </summary>
	public async Task<ServerUser> SyncAtSignInAsync(ServerUser user, string methodType, CancellationToken cancellationToken)
	{
		var method = user.AuthMethods?.SingleOrDefault(m => m.MethodType == methodType);
		if (method == null || GetDirectoryProvider(method) == null)
			return user;

		var state = await _directoryAccountStateDatabase.GetAsync(method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);
		// This check runs without the lock; SyncAsync repeats it under the lock through
		// onlyIfNeverAttempted.
		if (state != null && state.LastSyncAttemptUtcTime != null)
			return user;

		try
		{
			return await SyncAsync(user.UserId, methodType, true, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			_logger.LogWarning(exception, "Directory profile sync failed at sign-in for user {UserId}.", user.UserId);
			return user;
		}
	}

	/// <summary>
	/// Throws NotFoundException for an unknown user and ArgumentValidationException when the user
	/// or method is not a directory one.
	/// </summary>
	public async Task<ServerUser> SyncAsync(int userId, string methodType, bool onlyIfNeverAttempted = false, CancellationToken cancellationToken = default)
	{
		using var syncScope = await _syncLock.LockAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

		var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false) ?? throw new NotFoundException($"User {userId} not found.");

		var method = user.AuthMethods?.SingleOrDefault(m => m.MethodType == methodType);
		var provider = GetDirectoryProvider(method);

		if (user.UserType != ServerUserType.MultiMethod || provider == null)
			throw new ArgumentValidationException("Select a directory sign-in method.");

		// A non-null provider implies a non-null method, since GetDirectoryProvider returns null
		// for a null method.
		method = method.MustNotBeNull();
		var state = await GetStateAsync(method, cancellationToken).ConfigureAwait(false);

		if (onlyIfNeverAttempted && state.LastSyncAttemptUtcTime != null)
			return user;

		var attemptTime = _timeProvider.GetUtcDateTimeNow();
		DirectoryAccountLookup lookup;
		try
		{
			// The linked source ends the lookup at the deadline. WaitAsync ends the await even if
			// the provider ignores the token.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeout.CancelAfter(onlyIfNeverAttempted ? SignInLookupTimeout : ExplicitLookupTimeout);
			lookup = await provider.FindAsync(method, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			// A failed lookup becomes a ReadFailed result so the attempt and its error are still
			// saved. A deadline hit maps to "unreachable".
			lookup = DirectoryAccountLookup.ReadFailed(method.ExternalKey, GetSyncError(exception, cancellationToken));
			_logger.LogWarning(exception, "Directory lookup failed for user {UserId}, method {MethodType}.", userId, methodType);
		}

		return await ApplyLookupAsync(user, method, state, lookup, attemptTime, null, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Order is the status verdict, then the state save, then the profile save. Without a profile,
	/// only the attempt time and error are stored.
	/// </summary>
	private async Task<ServerUser> ApplyLookupAsync(ServerUser user, ServerUserAuthMethod method, DirectoryAccountState state, DirectoryAccountLookup lookup, DateTime attemptTime, ProfileEmailSnapshot? profileEmails, CancellationToken cancellationToken)
	{
		if (lookup.Profile != null && lookup.SyncError != null)
			throw new InvalidOperationException("A directory lookup with a profile cannot carry a sync error.");

		// Verdicts are ignored for providers that do not check account status.
		if (lookup.Verdict != null && (GetDirectoryProvider(method)?.ChecksAccountStatus ?? false))
			state = state.UpdateAccountStatus(lookup.Verdict.Status, lookup.Verdict.Reason, attemptTime);

		if (lookup.Profile == null)
		{
			await _directoryAccountStateDatabase.SaveAsync(state with { LastSyncAttemptUtcTime = attemptTime, LastSyncError = lookup.SyncError }, cancellationToken).ConfigureAwait(false);
			return user;
		}

		// The state is saved as synced before the profile. If the profile save then fails, the
		// returned record is marked "failed".
		var saved = await _directoryAccountStateDatabase.SaveAsync(state with
		{
			LastSyncAttemptUtcTime = attemptTime,
			LastSyncUtcTime = _timeProvider.GetUtcDateTimeNow(),
			LastSyncError = null
		}, cancellationToken).ConfigureAwait(false);

		// Profile values replace the method's fields as they are, nulls included.
		var profileMethod = method with
		{
			Username = lookup.Profile.Username,
			Email = lookup.Profile.Email,
			Name = lookup.Profile.Name,
			AccountType = lookup.Profile.AccountType
		};

		try
		{
			return await SaveProfileAsync(user, profileMethod, profileEmails, false, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			_logger.LogWarning(exception, "Saving the directory profile failed for user {UserId}, method {MethodType}.", user.UserId, method.MethodType);
			await _directoryAccountStateDatabase.SaveAsync(saved with { LastSyncError = "failed" }, cancellationToken).ConfigureAwait(false);
			return user;
		}
	}

	/// <summary>
	/// Here the verdict applies whatever ChecksAccountStatus says. The profile is saved even when
	/// it is unchanged.
	/// </summary>
	public async Task<ServerUser> SaveDirectorySelectionAsync(ServerUser user, ServerUserAuthMethod method, DirectoryAccountVerdict? verdict, CancellationToken cancellationToken)
	{
		var provider = GetDirectoryProvider(method);
		if (user.UserType != ServerUserType.MultiMethod || provider == null)
			throw new ArgumentValidationException("Select a directory sign-in method.");

		var attemptTime = _timeProvider.GetUtcDateTimeNow();
		var state = await GetStateAsync(method, cancellationToken).ConfigureAwait(false);

		if (verdict != null)
		{
			state = state.UpdateAccountStatus(verdict.Status, verdict.Reason, attemptTime);
		}

		if (!provider.ChecksAccountStatus)
		{
			// Clearing the attempt time makes SyncAtSignInAsync look the account up at the next
			// sign-in.
			state = state with { LastSyncAttemptUtcTime = null };
		}
		else
		{
			state = state with
			{
				LastSyncAttemptUtcTime = attemptTime,
				LastSyncUtcTime = attemptTime,
				LastSyncError = null
			};
		}

		await _directoryAccountStateDatabase.SaveAsync(state, cancellationToken).ConfigureAwait(false);

		return await SaveProfileAsync(user, method, null, true, cancellationToken).ConfigureAwait(false);
	}

	private async Task<DirectoryAccountState> GetStateAsync(ServerUserAuthMethod method, CancellationToken cancellationToken)
	{
		var state = await _directoryAccountStateDatabase.GetAsync(method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);

		return state ?? DirectoryAccountState.CreateNew(method.MethodType, method.ExternalKey);
	}

	/// <summary>
	/// Builds the user with this method swapped in. It writes only when something changed, unless
	/// saveUnchanged is set.
	/// </summary>
	private async Task<ServerUser> SaveProfileAsync(ServerUser user, ServerUserAuthMethod method, ProfileEmailSnapshot? profileEmails, bool saveUnchanged, CancellationToken cancellationToken)
	{
		var updated = ReplaceMethod(user, method);

		// Applies WithoutSourcesFrom for this method type before the name and email checks.
		if (!UserAuthMethodRules.CanSupplyEmail(method))
			updated = UserAuthMethodRules.WithoutSourcesFrom(updated, method.MethodType);

		// A null profile name means the backend has nothing to say. Only a source
		// provider may remove the already stored value.
		if (updated.NameSource == method.MethodType)
			updated = updated with { Name = method.Name ?? "" };

		var suppliesEmail = updated.EmailSource == method.MethodType;
		var emailConflictBeforeSave = false;
		var emailConflictAfterSave = false;
		if (suppliesEmail)
		{
			var isEmailAvailable = await GetEmailAvailabilityAsync(user.UserId, profileEmails, cancellationToken).ConfigureAwait(false);
			// Records whether a refusal already existed before this save, so a notification is
			// sent only for a new one.
			emailConflictBeforeSave = HasEmailConflict(user, isEmailAvailable);

			var sourceEmail = MultiMethodUserLookup.NormalizeEmailForStorage(method.Email);
			emailConflictAfterSave = sourceEmail != null && !isEmailAvailable(sourceEmail);
			// If user 5's directory email is held by user 9, user 5 keeps the current email. A
			// null source email clears the stored one.
			updated = updated with { Email = emailConflictAfterSave ? user.Email : sourceEmail };
		}

		if (!saveUnchanged && updated == user)
			return user;

		// The update time is stamped only after the no-change check, so an unchanged user is never
		// saved just for a new time.
		updated = updated with { UpdatedUtcTime = _timeProvider.GetUtcDateTimeNow() };
		ServerUser saved;
		try
		{
			saved = await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
		}
		catch (ConcurrencyValidationException exception) when (suppliesEmail && exception.ErrorCode == UserErrorCodes.DuplicateProfileEmail)
		{
			emailConflictAfterSave = true;
			saved = await _userDatabase.SaveAsync(updated with { Email = user.Email }, cancellationToken).ConfigureAwait(false);
		}

		// Updates the shared snapshot so later users in the same run see this user's saved email.
		profileEmails?.Replace(saved);

		if (emailConflictAfterSave && !emailConflictBeforeSave)
		{
			try
			{
				// The key contains the user id. A failed notification is logged and does not undo
				// the save.
				await _notificationService.CreateAsync(CreateNotification.System(
					$@"CyveTor\DirectoryProfileEmailRefused\{saved.UserId}",
					NotificationType.Error,
					null,
					"notifications.directoryProfileEmailRefused",
					new Dictionary<string, string> { ["[username]"] = saved.DisplayName }), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
			{
				_logger.LogWarning(exception, "The email refused notification failed for user {UserId}.", saved.UserId);
			}
		}

		return saved;
	}

	/// <summary>
	/// Background runs use the shared snapshot. Other callers load all users on each call.
	/// </summary>
	private async Task<Func<string, bool>> GetEmailAvailabilityAsync(int userId, ProfileEmailSnapshot? profileEmails, CancellationToken cancellationToken)
	{
		if (profileEmails != null)
			return email => profileEmails.IsAvailable(userId, email);

		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		return email => ProfileEmailRules.IsEmailAvailable(users, userId, email);
	}

	/// <summary>
	/// Applies only to stored users (non-null Timestamp) whose source email was not copied.
	/// </summary>
	private static bool HasEmailConflict(ServerUser user, Func<string, bool> isEmailAvailable)
	{
		if (user.Timestamp != null && ProfileEmailRules.GetUncopiedSourceEmail(user) is { } uncopiedEmail)
			return !isEmailAvailable(uncopiedEmail);

		return false;
	}

	private static ServerUser ReplaceMethod(ServerUser user, ServerUserAuthMethod method)
	{
		// Swaps in the given method for the entry of the same type and keeps the others in order.
		return user with
		{
			AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods.MustNotBeNull().Select(existing => existing.MethodType == method.MethodType ? method : existing))
		};
	}

	/// <summary>
	/// A deadline from a linked source, without caller cancellation, gives "unreachable". A
	/// directory read error keeps its own code, and anything else gives "failed".
	/// </summary>
	private static string GetSyncError(Exception exception, CancellationToken cancellationToken)
	{
		return exception switch
		{
			DirectoryReadException readException => readException.SyncError,
			OperationCanceledException when !cancellationToken.IsCancellationRequested => "unreachable",
			_ => "failed"
		};
	}

	/// <summary>
	/// Returns null for a null method or for a provider that is not a directory one.
	/// </summary>
	private IDirectoryAuthMethodProvider? GetDirectoryProvider(ServerUserAuthMethod? method)
	{
		return method == null ? null : _authMethodRegistry.FindProvider(method.MethodType) as IDirectoryAuthMethodProvider;
	}

	/// <summary>
	/// One bulk call covers all targets. Returns true when any lookup was unreachable.
	/// </summary>
	private async Task<bool> SyncProviderAsync(IDirectoryAuthMethodProvider provider, BackgroundSyncTarget[] targets, ProfileEmailSnapshot profileEmails, CancellationToken cancellationToken)
	{
		var lookups = await provider.FindBulkAsync(targets.Select(target => target.Method).ToArray(), cancellationToken).ConfigureAwait(false);
		var unavailableCount = lookups.Count(lookup => lookup.SyncError == "unreachable");

		if (unavailableCount > 0)
		{
			_logger.LogWarning("Bulk directory lookup was unavailable for {UnavailableCount} {MethodType} accounts.", unavailableCount, provider.MethodType);
		}

		// ToDictionary throws on a repeated external key, and matching is ordinal, so case
		// differences count as different keys.
		var lookupsByExternalKey = lookups.ToDictionary(lookup => lookup.ExternalKey, StringComparer.Ordinal);

		// Three targets with two results throws before any account is changed.
		if (lookupsByExternalKey.Count != targets.Length || targets.Any(target => !lookupsByExternalKey.ContainsKey(target.Method.ExternalKey)))
		{
			throw new InvalidOperationException($"Bulk directory lookup for method '{provider.MethodType}' did not return one result per method.");
		}

		// Taken after the bulk call. It is separate from the run's attempt time, which was used
		// only for skipping.
		var attemptUtcTime = _timeProvider.GetUtcDateTimeNow();

		foreach (var target in targets)
		{
			var lookup = lookupsByExternalKey[target.Method.ExternalKey];
			try
			{
				await ApplyBackgroundResultAsync(target, lookup, attemptUtcTime, profileEmails, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "Background directory sync failed for user {UserId}, method {MethodType}.", target.UserId, target.Method.MethodType);
			}
		}

		return unavailableCount > 0;
	}

	/// <summary>
	/// Re-reads the user under the lock, since the target came from the run's earlier read. The
	/// snapshot is refreshed even when the user no longer qualifies.
	/// </summary>
	private async Task ApplyBackgroundResultAsync(BackgroundSyncTarget target, DirectoryAccountLookup lookup, DateTime attemptUtcTime, ProfileEmailSnapshot profileEmails, CancellationToken cancellationToken)
	{
		using var userScope = await _syncLock.LockAsync(target.UserId.ToString(), cancellationToken).ConfigureAwait(false);

		var user = await _userDatabase.GetUserAsync(target.UserId, cancellationToken).ConfigureAwait(false);
		if (user != null)
			profileEmails.Replace(user);

		var method = user?.AuthMethods?.SingleOrDefault(candidate => candidate.MethodType == target.Method.MethodType && candidate.ExternalKey == target.Method.ExternalKey);
		if (user == null || user.Deleted || user.UserType != ServerUserType.MultiMethod || method == null)
			return;

		// A complete directory outage is evaluated once for the run, not once per
		// account. Keep each account's previous lifecycle state.
		if (lookup.IsDomainUnavailable)
			return;

		try
		{
			// target.State is the state read at the start of the run, not a fresh read.
			_ = await ApplyLookupAsync(user, method, target.State, lookup, attemptUtcTime, profileEmails, cancellationToken).ConfigureAwait(false);
		}
		catch (DBConcurrencyException)
		{
			// The user record was updated elsewhere. The next run will retry with fresh data.
		}
	}

	private sealed record BackgroundSyncTarget(int UserId, ServerUserAuthMethod Method, DirectoryAccountState State);

	/// <summary>
	/// Maps stored emails to users case-insensitively, with deleted users left out. When two users
	/// share an email, the first added keeps it.
	/// </summary>
	private sealed class ProfileEmailSnapshot
	{
		private readonly Dictionary<string, int> _userIdByEmail = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<int, string> _emailByUserId = new();

		public ProfileEmailSnapshot(IEnumerable<ServerUser> users)
		{
			foreach (var user in users.Where(user => !user.Deleted))
				Add(user);
		}

		public bool IsAvailable(int userId, string email)
		{
			// Only trims the email, so callers pass it in stored form. A user's own email counts
			// as available.
			return !_userIdByEmail.TryGetValue(email.Trim(), out var existingUserId) || existingUserId == userId;
		}

		public void Replace(ServerUser current)
		{
			// Removing first drops the user's previous email before the current one is added back.
			Remove(current.UserId);

			if (!current.Deleted)
				Add(current);
		}

		private void Add(ServerUser user)
		{
			if (MultiMethodUserLookup.NormalizeEmailForStorage(user.Email) is not { } email)
				return;

			// A user whose email is already owned gets no reverse entry, so removing that user
			// never frees the owner's email.
			if (!_userIdByEmail.TryAdd(email, user.UserId))
				return;

			_emailByUserId[user.UserId] = email;
		}

		private void Remove(int userId)
		{
			if (!_emailByUserId.Remove(userId, out var email))
				return;

			_userIdByEmail.Remove(email);
		}
	}
}
