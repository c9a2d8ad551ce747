using System.Security.Cryptography;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Gives <see cref="EncryptionHelper"/> the installation's key and initialization vector, kept in the key file
/// (made with new random values on first use).
/// </summary>
public static class EncrpytionHelperInitializer
{
    public static string KeyFile { get; set; } = null!;

    public static void InitializeKey() => EncryptionHelper.Key = ReadKeyFile()[0];

    public static void InitializeIv() => EncryptionHelper.Iv = ReadKeyFile()[1];

    private static byte[][] ReadKeyFile()
    {
        if (!File.Exists(KeyFile))
        {
            var lines = new[] { RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16) }.Select(Convert.ToBase64String);
            try
            {
                using var writer = new StreamWriter(new FileStream(KeyFile, FileMode.CreateNew));
                writer.Write(string.Join('\n', lines));
            }
            catch (IOException) when (File.Exists(KeyFile))
            {
                // made meanwhile by another instance
            }
        }

        return File.ReadAllText(KeyFile).Split('\n').Select(Convert.FromBase64String).ToArray();
    }
}
