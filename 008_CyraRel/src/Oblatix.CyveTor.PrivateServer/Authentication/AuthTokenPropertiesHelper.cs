/*
 * Builds and reads the "type/key" string that records which sign-in method issued a token, stored
 * as a JSON string in the token's properties under MethodKey. CreateMethodKey joins the two parts.
 * GetMethodKey reads that entry back and passes the type part through AuthMethodType.ReadStored
 * before rejoining it.
 */
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication;

internal static class AuthTokenPropertiesHelper
{
    public const string MethodKey = "auth_method_key";

    public static string CreateMethodKey(string methodType, string externalKey) =>
        methodType + "/" + externalKey;

    public static string? GetMethodKey(AuthToken token)
    {
        var properties = AuthPropertiesHelper.ReadProperties(token.Properties);
        // Returns null when the entry is missing or is not a JSON string.
        if (!properties.TryGetValue(MethodKey, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return ReadStoredMethodKey(value.GetString().MustNotBeNull());
    }

    private static string ReadStoredMethodKey(string storedValue)
    {
        // Splits at the first slash only, so "a/b/c" gives type "a" and key "b/c", and the slashes
        // inside the key are kept.
        var separatorIndex = storedValue.IndexOf('/');
        if (separatorIndex < 0)
        {
            // A value with no separator is returned exactly as stored.
            return storedValue;
        }

        var methodType = AuthMethodType.ReadStored(storedValue.Substring(0, separatorIndex));
        return CreateMethodKey(methodType, storedValue.Substring(separatorIndex + 1));
    }
}
