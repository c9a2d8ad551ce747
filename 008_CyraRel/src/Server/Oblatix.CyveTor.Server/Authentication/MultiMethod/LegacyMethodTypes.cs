/*
 * Maps legacy user types to method types ("Windows" to "windows", "CyveTor" to "password",
 * anything else to null) and picks the account string for a method.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class LegacyMethodTypes
{
    public static string? GetMethodType(string? legacyType)
    {
        return legacyType switch
        {
            "Windows" => "windows",
            "CyveTor" => "password",
            _ => null,
        };
    }

    public static string[] GetMethodTypes(string userType)
    {
        string? t = GetMethodType(userType);
        if (t == null)
        {
            return [];
        }

        return [t];
    }

    /// <summary>
    /// Non-Windows methods use the email when it is non-empty. Windows methods, or a null or empty
    /// email, fall back to the username.
    /// </summary>
    public static string GetAccount(string methodType, string username, string? email)
    {
        if (methodType != "windows" && !string.IsNullOrEmpty(email))
        {
            return email;
        }

        return username;
    }
}
