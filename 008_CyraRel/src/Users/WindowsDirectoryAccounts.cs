/*
 * Holds a Windows directory account's attributes, converts them to a WindowsDirectoryAccount under
 * a chosen username, and derives an access verdict.
 */
using System;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Users;

public sealed record WindowsDirectoryAccountData(
	string SecurityIdentifier,
	string? Username,
	string? DisplayName,
	string? Email,
	bool? IsEnabled,
	DateTime? ExpiresUtcTime)
{
	public WindowsDirectoryAccount ToDirectoryAccount(string username) => new(
		SecurityIdentifier,
		username,
		DisplayName,
		Email,
		Impersonated: false,
		IsEnabled);

	/// <summary>
	/// Disabled wins over Expired. Expiry counts when it is at or before utcNow, and an unknown
	/// enabled state gives null rather than Active.
	/// </summary>
	public DirectoryAccountVerdict? GetVerdict(DateTime utcNow)
	{
		if (IsEnabled is false)
			return DirectoryAccountVerdict.Disabled;

		if (ExpiresUtcTime is { } expiresUtcTime && expiresUtcTime <= utcNow)
			return DirectoryAccountVerdict.Expired;

		return IsEnabled is true ? DirectoryAccountVerdict.Active : null;
	}
}

public static class WindowsDirectoryAccountProperties
{
	/// <summary>
	/// The attribute names to request for each account.
	/// </summary>
	public static readonly string[] All = [
		"objectSid",
		"sAMAccountName",
		"displayName",
		"mail",
		"msDS-PrincipalName",
		"userAccountControl",
		"accountExpires",
	];
}
