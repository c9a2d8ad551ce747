/*
 * Lists the active Windows users whose directory accounts would not be usable under their
 * converted sign-in method. CheckAsync runs FindListedUsersAsync. That method loads every user,
 * maps each to its single Windows method after conversion, and asks the directory provider about
 * all of them in one bulk call. It then sorts each unusable account into a group. Any exception,
 * unless cancellation was requested, becomes a Failed result with an empty user list.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public class SwitchWindowsAccountCheckService
{
	private readonly IEffectiveAuthenticationTypeReader _authenticationType;
	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly IUserDatabase _userDatabase;
	private readonly TimeProvider _timeProvider;
	private readonly ILogger<SwitchWindowsAccountCheckService> _logger;

	/// <summary>
	/// True only when the effective authentication type is "Windows" and the "windows" provider is
	/// a directory provider that checks account status. A missing provider gives false through the
	/// == true comparison.
	/// </summary>
	public bool IsAvailable
	{
		get
		{
			if (_authenticationType.Value != "Windows")
			{
				return false;
			}

			var provider = GetWindowsProvider();
			return provider?.ChecksAccountStatus == true;
		}
	}


	public SwitchWindowsAccountCheckService(
		IEffectiveAuthenticationTypeReader authenticationType,
		AuthMethodRegistry authMethodRegistry,
		IUserDatabase userDatabase,
		TimeProvider timeProvider,
		ILogger<SwitchWindowsAccountCheckService> logger)
	{
		_authenticationType = authenticationType;
		_authMethodRegistry = authMethodRegistry;
		_userDatabase = userDatabase;
		_timeProvider = timeProvider;
		_logger = logger;
	}


	public async Task<SwitchWindowsAccountCheckResult> CheckAsync(
		CancellationToken cancellationToken)
	{
		// The exception filter lets cancellation propagate instead of reporting it as a failed
		// check.
		try
		{
			var users = await FindListedUsersAsync(cancellationToken).ConfigureAwait(false);
			return new SwitchWindowsAccountCheckResult(
				Failed: false,
				Users: users);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			_logger.LogError(exception, "The Windows account check of the sign-in system switch failed.");
			return new SwitchWindowsAccountCheckResult(
				Failed: true,
				Users: []);
		}
	}


	private async Task<SwitchWindowsAccountCheckUser[]> FindListedUsersAsync(
		CancellationToken cancellationToken)
	{
		var provider = GetWindowsProvider()
			?? throw new InvalidOperationException(
				"The Windows sign-in method is not available.");

		var users = await _userDatabase
			.GetAsync(UserDatabaseQuery.All, cancellationToken)
			.ConfigureAwait(false);

		// Only active, non-deleted Windows users are checked. A conversion that throws here ends
		// the whole check as Failed.
		var targets = users
			.Where(user => user.UserType == "Windows" && !user.Deleted && user.ActiveStatus == ServerUserStatus.Active)
			.Select(user => new CheckTarget(user, GetWindowsMethodAfterSwitch(user)))
			.ToArray();
		// Skips the provider call entirely when no user qualifies.
		if (targets.Length == 0)
		{
			return [];
		}

		var accounts = await provider
			.FindBulkAsync(targets.Select(target => target.Method).ToArray(), cancellationToken)
			.ConfigureAwait(false);

		// Keys are compared ordinally, and a duplicate ExternalKey in the answer keeps the last
		// account seen.
		var accountsByExternalKey = new Dictionary<string, DirectoryAccountLookup>(StringComparer.Ordinal);
		foreach (var account in accounts)
		{
			accountsByExternalKey[account.ExternalKey] = account;
		}

		// One timestamp is used for every decision, so all users are judged at the same instant.
		var nowUtc = _timeProvider.GetUtcDateTimeNow();
		var result = new List<SwitchWindowsAccountCheckUser>();
		foreach (var target in targets)
		{
			if (!accountsByExternalKey.TryGetValue(target.Method.ExternalKey, out var account))
			{
				// Not switching the account off at random if the account authority
				// sends incomplete answers.
				throw new InvalidOperationException(
					"The Windows account lookup did not answer every account.");
			}

			// A null group means the account is usable, so that user is left out of the list.
			var group = GetGroup(target.Method, account, nowUtc);
			if (group != null)
			{
				result.Add(new SwitchWindowsAccountCheckUser(
					Name: target.User.DisplayName,
					Username: target.Method.Username,
					Group: group));
			}
		}

		// Sorted by display name ignoring case, so "alice" comes before "Bob".
		return result
			.OrderBy(user => user.Name, StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}


	private static ServerUserAuthMethod GetWindowsMethodAfterSwitch(ServerUser user)
	{
		// Single throws when the converted user has zero or several methods, so each listed user
		// must map to exactly one.
		var authMethods = LegacyUserConverter.Convert(user).AuthMethods
			.MustNotBeNull("LegacyUserConverter.Convert(user).AuthMethods");

		return authMethods.Single();
	}


	private static string? GetGroup(
		ServerUserAuthMethod windowsMethod,
		DirectoryAccountLookup account,
		DateTime nowUtc)
	{
		// A missing verdict means the provider did not check this account.
		if (account.Verdict == null)
		{
			return "notChecked";
		}

		// Builds a fresh state for this method and applies the verdict at the current time to get
		// the usability decision.
		var decision = DirectoryAccountState
			.CreateNew(windowsMethod.MethodType, windowsMethod.ExternalKey)
			.UpdateAccountStatus(account.Verdict.Status, account.Verdict.Reason, nowUtc);
		if (decision.IsUsable)
		{
			return null;
		}

		// Unusable accounts whose reason is "disabled" or "expired" are blocked, and every other
		// reason is notConfirmed.
		return account.Verdict.Reason is "disabled" or "expired"
			? "blocked"
			: "notConfirmed";
	}


	/// <summary>
	/// Null when no "windows" provider is registered or it is not a directory provider.
	/// </summary>
	private IDirectoryAuthMethodProvider? GetWindowsProvider()
	{
		return _authMethodRegistry.FindProvider("windows")
			as IDirectoryAuthMethodProvider;
	}


	private sealed record CheckTarget(
		ServerUser User,
		ServerUserAuthMethod Method);
}
