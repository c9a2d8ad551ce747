/*
 * Builds method keys as "type/externalKey" strings and reads them back from a token's stored
 * properties, normalizing the type part on the way out.
 */
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

internal static class AuthTokenPropertiesHelper
{
    public const string MethodKey = "auth_method_key";

    public static string CreateMethodKey(string methodType, string externalKey) => methodType + "/" + externalKey;

    public static string? GetMethodKey(AuthToken token)
    {
        var properties = AuthPropertiesHelper.ReadProperties(token.Properties);
        // A missing entry, or one that is not a JSON string, yields null rather than an error.
        if (!properties.TryGetValue(MethodKey, out var value) || value.ValueKind != JsonValueKind.String)
            return null;

        return ReadStoredMethodKey(value.GetString().MustNotBeNull());
    }

    private static string ReadStoredMethodKey(string methodKey)
    {
        // Only the first slash splits the key, so "A/b/c" gives type "A" and external key "b/c". A
        // key with no slash is returned unchanged.
        var separatorIndex = methodKey.IndexOf('/');
        if (separatorIndex < 0)
            return methodKey;

        var methodType = AuthMethodType.ReadStored(methodKey[..separatorIndex]);
        return CreateMethodKey(methodType, methodKey[(separatorIndex + 1)..]);
    }
}
