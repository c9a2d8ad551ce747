/*
 * Holds the values read for one directory account, and turns them into a non-local
 * WindowsDirectoryAccount or into a status verdict.
 */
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
  public WindowsDirectoryAccount ToDirectoryAccount(string username)
    => new(SecurityIdentifier, username, DisplayName, Email, IsLocal: false, IsEnabled);

  public DirectoryAccountVerdict? GetVerdict(DateTime utcNow)
  {
    // Disabled wins over expiry, and expiry wins over enabled: IsEnabled null with an expiry at or
    // before utcNow gives Expired, while null with no past expiry gives null.
    return IsEnabled is false ? DirectoryAccountVerdict.Disabled
      : ExpiresUtcTime is { } expires && expires <= utcNow ? DirectoryAccountVerdict.Expired
      : IsEnabled is true ? DirectoryAccountVerdict.Active
      : null;
  }
}
