/*
 * Builds token values as the prefix plus a random secret and hashes them as lowercase hex SHA-256
 * of the UTF-8 bytes, always 64 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public static class ApiTokenValue {
  public const string Prefix = "mt_api_";

  public static string Generate() => $"{Prefix}{RandomSecret.Generate()}";

  public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
