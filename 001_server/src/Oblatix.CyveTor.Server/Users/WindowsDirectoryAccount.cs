namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// GetExpiresUtcTime treats zero, negative values and anything past DateTime.MaxValue alike, so
/// Int64.MaxValue gives null instead of throwing.
/// </summary>
public static class WindowsAccountStatus
{
  // FILETIME values past DateTime.MaxValue (such as Int64.MaxValue, which may mean "never expires")
  // cannot be converted to a DateTime.
  private static readonly long LatestFileTime = DateTime.MaxValue.ToFileTimeUtc();

  /// <summary>The ACCOUNTDISABLE bit of a userAccountControl value. <c>null</c> when no value was read.</summary>
  public static bool? IsDisabled(object? flags)
    => flags is null ? null : (Convert.ToInt32(flags) & (int)UserAccountControl.ACCOUNTDISABLE) != 0;

  /// <summary><see langword="null"/> when the account carries no expiry or the value lies beyond the range of <see cref="DateTime"/>.</summary>
  public static DateTime? GetExpiresUtcTime(long fileTime)
    => fileTime > 0L && fileTime <= LatestFileTime
      ? DateTime.FromFileTimeUtc(fileTime)
      : null;
}
