/*
 * Turns a license key into the Base64 text of the MD5 hash of its UTF-8 bytes, using one MD5
 * instance that the static constructor creates.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace Oblatix.CyveTor.Server.Licensing
{
	internal record LicenseKeyInfo(bool IsValid, DateOnly? ValidUntil, int? UserCount, string Key);

	public static class LicenseKeyHashGenerator
	{
		private readonly static HashAlgorithm HashAlgorithm;

		public static string GenerateHash(string licenseKey)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(licenseKey);
			byte[] inArray = HashAlgorithm.ComputeHash(bytes);
			// An MD5 digest is 16 bytes, so the result is 24 characters, ending in "==".
			return Convert.ToBase64String(inArray);
		}
		static LicenseKeyHashGenerator()
		{
			HashAlgorithm = MD5.Create();
		}
	}
}
