/*
 * Unlocks a locked user and refreshes user details from Windows. Unlocking matches the caller's
 * lock secret against the stored one once deciphered, then saves a rehashed password plus the
 * deciphered token and cookie secret. The refresh runs only when the effective authentication type
 * is "Windows", and it saves only when the username, display name or email changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ControlPanel.Users;
using Oblatix.CyveTor.Server.Engine;
using Oblatix.CyveTor.Server.Metadata;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var profiling = Profiler.Task("UserService.UnlockUserAsync");

		// The cast throws InvalidCastException for any other IUserSource implementation.
		var mtUser = (CyveTorUser)user;
		if (string.IsNullOrEmpty(mtUser.LockSecret) ||
			string.IsNullOrEmpty(mtUser.Password) ||
			string.IsNullOrEmpty(mtUser.Token) ||
			string.IsNullOrEmpty(mtUser.CookieSecret)
		)
			throw new ArgumentException("UnlockUser arguments are missing.");

		// The lookup passes CancellationToken.None, so the caller's token is first observed by the
		// save.
		var serverUsers = await _userDatabase
			.GetAsync(
				UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey),
				CancellationToken.None)
			.ConfigureAwait(false);

		// Throws if more than one user matches the type and key; null when none does.
		var serverUser = serverUsers.SingleOrDefault();
		// Returns null when the user is missing, has no stored lock secret, or the secrets differ.
		if (serverUser?.LockSecret != null && UserHelpers.DecipherLockSecret(serverUser.LockSecret) == mtUser.LockSecret)
		{
			var hashedPassword = _passwordHasher.HashPassword(mtUser.Password);
			var token = UserHelpers.Decipher(mtUser.Token);
			var cookieSecret = UserHelpers.Decipher(mtUser.CookieSecret);

			var unlocked = serverUser.Unlock(hashedPassword, token, cookieSecret);

			return await _userDatabase.SaveAsync(unlocked, cancellationToken).ConfigureAwait(false);
		}

		return null;
	}

	public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var profiling = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

		foreach (var user in users)
			await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task UpdateUserDetailsFromActiveDirectoryAsync(
		ServerUser user,
		CancellationToken cancellationToken)
	{
		using var profiling = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

		// Only Active Directory / "Windows" auth users have their details resolved from Windows principals.
		var windowsUser = _effectiveAuthenticationTypeReader.Value == "Windows"
			? _windowsUserFinder.FindBySecurityId(user.UserKey)
			: null;

		if (windowsUser is null)
			return;

		// The result can be null, and the checks below allow for that.
		var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

		// No change
		if (!(userDetails is { Name: not null } && user.DisplayName != userDetails.Name) &&
		    user.Username == windowsUser.Username &&
		    (userDetails is null || userDetails.Email is null || user.Email == userDetails.Email))
			return;

		// Null detail fields keep the current values, and the user key never changes.
		var updated = user.Update(
			username: windowsUser.Username,
			displayName: userDetails?.Name ?? user.DisplayName,
			userKey: user.UserKey,
			email: userDetails?.Email ?? user.Email);

		await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
	}
}
