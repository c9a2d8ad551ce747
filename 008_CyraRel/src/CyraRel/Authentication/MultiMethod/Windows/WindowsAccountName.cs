/*
 * Validates and splits DOMAIN\name account names. IsQualified and IsMachineLocal both rest on
 * TrySplit.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public static class WindowsAccountName
{
	public static bool IsQualified(
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? username)
	{
		return TrySplit(username, out _, out _);
	}


	public static bool IsMachineLocal(string? username)
	{
		// The domain is matched to this machine's name ignoring case.
		return TrySplit(username, out var domain, out _)
			&& string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
	}


	public static bool TrySplit(
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? username,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? domain,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? name)
	{
		domain = null;
		name = null;
		if (string.IsNullOrWhiteSpace(username))
		{
			return false;
		}

		var parts = username.Split('\\');
		// Requires exactly one backslash and two non-blank parts without surrounding spaces.
		// "CORP\ann" passes, while "ann", "a\b\c" and "CORP\ ann" fail.
		if (parts.Length != 2
			|| string.IsNullOrWhiteSpace(parts[0])
			|| string.IsNullOrWhiteSpace(parts[1])
			|| parts[0] != parts[0].Trim()
			|| parts[1] != parts[1].Trim())
		{
			return false;
		}

		domain = parts[0];
		name = parts[1];
		return true;
	}
}
