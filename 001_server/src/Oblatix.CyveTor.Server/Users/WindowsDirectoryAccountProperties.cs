/*
 * Lists the directory attributes that the global catalog search loads for each result.
 */
using System.DirectoryServices;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsDirectoryAccountProperties
{
  public static readonly string[] All =
  {
    "objectSid",
    "sAMAccountName",
    "displayName",
    "mail",
    "msDS-PrincipalName",
    "userAccountControl",
    "accountExpires"
  };
}
