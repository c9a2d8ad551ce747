/*
 * Maps legacy user types to method types: "Windows" to "windows", "CyveTor" to "password", and
 * anything else, including null, to no method.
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

    public static string[] GetMethodTypes(string? userType)
    {
        var methodType = GetMethodType(userType);
        // Unmapped types give an empty array, not null.
        return methodType == null ? Array.Empty<string>() : [methodType];
    }

    public static string GetAccount(string methodType, string username, string? email)
    {
        // A non-Windows method uses the email as its account when the email is non-empty; Windows
        // methods use the username.
        return methodType != "windows" && !string.IsNullOrEmpty(email) ? email : username;
    }
}
