/*
 * Passes strings to EncryptionHelper: E calls Encrypt, D calls Decrypt, and DOrNull calls D but
 * returns null when decryption throws.
 */
#pragma warning disable CS0618

using System.Reflection;
using System.Security.Cryptography;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Encryption;

[Obfuscation(ApplyToMembers = true, Exclude = false)]
class PluginEncryption : IE
{
	[Obfuscation(Exclude = true, Feature = "renaming")]
	public string E(string value)
	{
		return EncryptionHelper.Encrypt(value);
	}

	[Obfuscation(Exclude = true, Feature = "renaming")]
	public string D(string value)
	{
		return EncryptionHelper.Decrypt(value);
	}

	[Obfuscation(Exclude = true, Feature = "renaming")]
	public string? DOrNull(string value)
	{
		// Only CryptographicException is turned into null; any other exception from D still
		// reaches the caller.
		try
		{
			return D(value);
		}
		catch (CryptographicException)
		{
			return null;
		}
	}
}
