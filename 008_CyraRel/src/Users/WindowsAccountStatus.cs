/*
 * Turns raw directory attribute values into a disabled flag and an expiry time.
 */
using System;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsAccountStatus
{
	private const int AdsUfAccountDisable = 0x2;
	private static readonly long LatestFileTime = DateTime.MaxValue.ToFileTimeUtc();

	public static bool? IsDisabled(object? flags)
	{
		return flags is null
			? null
			: (Convert.ToInt32(flags) & AdsUfAccountDisable) != 0;
	}

	public static DateTime? GetExpiresUtcTime(long fileTime)
	{
		// Zero, negative or out-of-range values give null, so FromFileTimeUtc is never handed an
		// unconvertible value.
		return fileTime > 0 && fileTime <= LatestFileTime
			? DateTime.FromFileTimeUtc(fileTime)
			: null;
	}
}
