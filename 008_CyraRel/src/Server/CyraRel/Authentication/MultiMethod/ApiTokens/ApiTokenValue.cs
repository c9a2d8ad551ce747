using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

/// <summary>
/// The value of an API token and its hashing. The value is of the form <c>mt_api_</c> followed by a
/// random secret. Only the SHA-256 hash of the value is stored, so the value cannot be shown again.
/// </summary>
public static class ApiTokenValue
{
    /// <summary>
    /// The prefix of each API token value.
    /// </summary>
    public const string Prefix = "mt_api_";

    /// <summary>
    /// Generates a new API token value.
    /// </summary>
    public static string Generate()
    {
        // The fixed prefix makes a token value recognizable as an API token.
        return Prefix + RandomSecret.Generate();
    }

    /// <summary>
    /// Gets the SHA-256 hash of the value, which is what the server stores and compares to.
    /// </summary>
    public static string Hash(string value)
    {
        // There is no salt: the same value always gives the same 64-character lowercase hex hash.
        // This lets a presented value be hashed and compared to what is stored.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
