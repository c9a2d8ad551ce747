/*
 * Builds the value of the CyveTor-Auth-User header, text of the form "credential (method)" that
 * names who is signed in and how. GetValue picks the credential from the signed-in method's
 * username, then the user's username, then the display name. It takes the method from the
 * principal's multi-method identity when there is one, and otherwise derives it from the user
 * type. Escape then percent-encodes any character that is not plain printable ASCII.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using System.Security.Claims;
using System.Text;

namespace Oblatix.CyveTor.Server.Users;

public static class AuthUserHeader
{
    public const string Name = "CyveTor-Auth-User";
    private const string LegacyMethod = "legacy";
    private const string UnknownMethod = "unknown";

    public static string GetValue(ResolvedRequestUser requestUser, ClaimsPrincipal principal)
    {
        var user = requestUser.User;

        // The chain stops at the first non-null value, so a username on the signed-in method wins
        // over the user record's own fields.
        string credential = requestUser.SignedInAuthMethod?.Username
            ?? user.Username
            ?? user.DisplayName;

        string method = principal.GetMultiMethodIdentity()?.MethodType
            ?? GetMethodFromUserType(user.UserType);

        return Escape($"{credential} ({method})");
    }

    /// <summary>
    /// Maps a user type to a method label. "MultiMethod" gives "unknown". A type that
    /// LegacyMethodTypes cannot map gives "legacy". A mapped type gives "legacy " plus the mapped
    /// name.
    /// </summary>
    private static string GetMethodFromUserType(string userType)
    {
        if (userType is "MultiMethod")
            return UnknownMethod;

        string? methodType = LegacyMethodTypes.GetMethodType(userType);
        if (methodType is null)
            return LegacyMethod;

        return $"{LegacyMethod} {methodType}";
    }

    private static string Escape(string value)
    {
        // Tab is the only control character kept as is. DEL (0x7F), every other code below 0x20,
        // and every non-ASCII rune count as needing escape.
        static bool NeedsEscape(Rune rune) =>
            !rune.IsAscii ||
            rune.Value is 0x7F ||
            (rune.Value is < 0x20 and not '\t');

        // Fast path: when nothing needs escaping, the input string is returned without building a
        // new one.
        if (!value.EnumerateRunes().Any(NeedsEscape))
            return value;

        StringBuilder sb = new(value.Length);
        // Four bytes is the longest UTF-8 encoding of a single rune.
        Span<byte> utf8 = stackalloc byte[4];

        foreach (var rune in value.EnumerateRunes())
        {
            if (!NeedsEscape(rune))
            {
                // This cast only sees ASCII runes, so each one fits in a single char.
                sb.Append((char)rune.Value);
                continue;
            }

            // A rune is escaped as its UTF-8 bytes, each written as % plus two uppercase hex
            // digits, e.g. "é" (U+00E9) becomes "%C3%A9".
            int count = rune.EncodeToUtf8(utf8);
            foreach (byte b in utf8[..count])
                sb.Append('%').Append(b.ToString("X2"));
        }

        return sb.ToString();
    }
}
