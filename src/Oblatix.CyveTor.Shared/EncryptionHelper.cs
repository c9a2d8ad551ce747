using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Encrypts secrets that the server stores (tokens, secrets, key rings) with the installation's AES key. The
/// initialization vector is fixed too, so that the same text always gives the same encrypted text and a stored
/// secret can be compared with an encrypted one.
/// </summary>
public static class EncryptionHelper
{
    internal static byte[]? Key { get; set; }

    internal static byte[]? Iv { get; set; }

    public static string? Encrypt(string? text)
    {
        if (text == null)
        {
            return null;
        }

        using var aes = CreateAes();
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV));
    }

    public static string? Decrypt(string? encryptedText)
    {
        if (encryptedText == null)
        {
            return null;
        }

        using var aes = CreateAes();
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encryptedText), aes.IV));
    }

    private static Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Key = Key ?? throw new InvalidOperationException("The encryption key has not been initialized.");
        aes.IV = Iv ?? throw new InvalidOperationException("The encryption initialization vector has not been initialized.");
        return aes;
    }
}
