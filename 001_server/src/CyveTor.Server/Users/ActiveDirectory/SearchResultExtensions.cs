/*
 * Extension methods that read a Windows directory SearchResult into a SID string and into
 * WindowsDirectoryAccountData. Each reader uses only the first value of a property. A reader
 * returns null when the property is missing or holds an unexpected type, so absent attributes
 * become null fields rather than errors.
 */
using System.DirectoryServices;
using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Server.Users;

public static class SearchResultExtensions
{
    [SupportedOSPlatform("windows")]
    public static string? GetSecurityIdentifier(this SearchResult result)
    {
        // objectSid is stored as binary; it is converted to the standard "S-1-..." string form,
        // reading from byte offset 0.
        if (result.Properties["objectSid"].Count == 0 ||
            result.Properties["objectSid"][0] is not byte[] rid)
        {
            return null;
        }

        return new System.Security.Principal.SecurityIdentifier(rid, 0).Value;
    }

    /// <summary>
    /// Converts a Windows directory search result plus its SID string into provider-independent account data.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static WindowsDirectoryAccountData ToWindowsDirectoryAccountData(
        this SearchResult result, string securityIdentifier)
    {
        return new WindowsDirectoryAccountData(
            securityIdentifier,
            ReadString(result, "msDS-PrincipalName") is string { Length: > 0 } principalName ? principalName : null,
            ReadString(result, "displayName") is string { Length: > 0 } displayName ? displayName : null,
            ReadString(result, "mail"),
            ReadAccountEnabled(result),
            ReadExpiresUtcTime(result));
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadString(SearchResult result, string property)
    {
        if (result.Properties[property].Count <= 0)
            return null;

        return result.Properties[property][0] as string;
    }

    [SupportedOSPlatform("windows")]
    private static bool? ReadAccountEnabled(SearchResult result)
    {
        if (result.Properties["userAccountControl"].Count <= 0)
            return null;

        var isDisabled = WindowsAccountStatus.IsDisabled(result.Properties["userAccountControl"][0]);
        // The directory status is read as "disabled", so it is inverted here; null is kept when
        // the status cannot be determined.
        return isDisabled.HasValue ? !isDisabled.Value : null;
    }

    [SupportedOSPlatform("windows")]
    private static DateTime? ReadExpiresUtcTime(SearchResult result)
    {
        if (result.Properties["accountExpires"].Count <= 0 ||
            result.Properties["accountExpires"][0] is not long rawExpiresUtcTime)
        {
            return null;
        }

        return WindowsAccountStatus.GetExpiresUtcTime(rawExpiresUtcTime);
    }
}
