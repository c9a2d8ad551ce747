/*
 * Produces 32 cryptographically random bytes as a 64-character lowercase hex string.
 */
using System;
using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class RandomSecret
{
    private const int RandomByteCount = 32;

    public static string Generate()
    {
        return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(RandomByteCount));
    }
}
