using System.DirectoryServices;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Helpers for converting Windows directory search results into typed accounts.
/// </summary>
public static class SearchResultExtensions
{
    [SupportedOSPlatform("windows")]
    public static string? GetSecurityIdentifier(this SearchResult result)
    {
        // Returns null both when objectSid is absent and when its first value is not a byte array,
        // so callers cannot tell these cases apart.
        if (result.Properties["objectSid"].Count == 0 || result.Properties["objectSid"][0] is not byte[] bytes)
            return null;
        return new SecurityIdentifier(bytes, 0).Value;
    }

    /// <summary>
    /// Builds a <see cref="WindowsDirectoryAccountData"/> from properties common to Active Directory and local
    /// directory searches. userAccountControl and accountExpires are optional and are left unset when the
    /// search result does not carry them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static WindowsDirectoryAccountData ToWindowsDirectoryAccountData(this SearchResult result, string? securityIdentifier)
    {
        string? userName = ReadString(result, "msDS-PrincipalName");
        // An empty msDS-PrincipalName is treated like a missing one, so the record never carries
        // an empty user name. displayName gets the same treatment; mail does not.
        userName = !string.IsNullOrEmpty(userName) ? userName : null;
        return new WindowsDirectoryAccountData(
            securityIdentifier,
            userName,
            ReadString(result, "displayName") is { Length: > 0 } displayName ? displayName : null,
            ReadString(result, "mail"),
            ReadAccountEnabled(result),
            ReadExpiresUtcTime(result));
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadString(SearchResult result, string propertyName)
        => result.Properties[propertyName].Count > 0 ? result.Properties[propertyName][0] as string : null;

    /// <summary>
    /// Null when userAccountControl is missing or IsDisabled gives null. Otherwise it is the
    /// inverse of the disabled flag.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool? ReadAccountEnabled(SearchResult result)
        => result.Properties["userAccountControl"].Count > 0
            ? WindowsAccountStatus.IsDisabled(result.Properties["userAccountControl"][0]) is { } disabled ? !disabled : null
            : null;

    /// <summary>
    /// Only a long value is converted. A value of any other type leaves the expiry null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DateTime? ReadExpiresUtcTime(SearchResult result)
        => result.Properties["accountExpires"].Count > 0
            && result.Properties["accountExpires"][0] is long accountExpires
            ? WindowsAccountStatus.GetExpiresUtcTime(accountExpires)
            : null;
}
