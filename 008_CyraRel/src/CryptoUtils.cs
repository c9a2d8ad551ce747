/*
 * Encrypts strings with TripleDES into Base64 text and decrypts such text back, using a key and IV
 * held in delegates by the two setters, which must both run before Encrypt or Decrypt.
 */
using System;

using System.Security.Cryptography;

using System.Text;



internal static class CryptoUtils
{
	private static Func<byte[]> obfuscationByteArrayKey;

	private static Func<byte[]> obfuscationByteArrayIV;

	internal static void SetObfuscationByteArrayValues(byte[] key)
	{
		byte[] key2 = key;
		// The delegate returns the caller's array itself, so later changes to that array change
		// the key used.
		obfuscationByteArrayKey = () => key2;
	}

	internal static void SetObfuscationByteArrayIV(byte[] iV)
	{
		byte[] IV = iV;
		obfuscationByteArrayIV = () => IV;
	}

	internal static string Encrypt(string input)
	{
		VerifyKeySet();
		using TripleDES tripleDES = TripleDES.Create();
		using ICryptoTransform cryptoTransform = tripleDES.CreateEncryptor(obfuscationByteArrayKey(), obfuscationByteArrayIV());
		byte[] bytes = Encoding.UTF8.GetBytes(input);
		// TransformFinalBlock handles the whole input buffer in a single call.
		byte[] array = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
		return Convert.ToBase64String(array);
	}

	internal static string Decrypt(string input)
	{
		VerifyKeySet();
		using TripleDES tripleDES = TripleDES.Create();
		using ICryptoTransform cryptoTransform = tripleDES.CreateDecryptor(obfuscationByteArrayKey(), obfuscationByteArrayIV());
		byte[] array = Convert.FromBase64String(input);
		byte[] inputBuffer = cryptoTransform.TransformFinalBlock(array, 0, array.Length);
		return Encoding.UTF8.GetString(inputBuffer);
	}

	private static void VerifyKeySet()
	{
		// If either value is missing, Encrypt and Decrypt throw before any cipher object is
		// created.
		if (obfuscationByteArrayKey == null || obfuscationByteArrayIV == null)
		{
			throw new InvalidOperationException("Key and IV have not been set.");
		}
	}
}
