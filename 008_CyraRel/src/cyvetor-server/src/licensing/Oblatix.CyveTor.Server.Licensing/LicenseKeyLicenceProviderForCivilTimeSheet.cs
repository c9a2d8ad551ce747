/*
 * Validates a license key for an installation identifier and returns its expiry, user count and
 * key hash. The shared LicenseKeyLicenseProvider first decodes the key under a fixed product name.
 * The nested LicenseData then parses the decoded text, and its first three characters must match
 * the computed identifier. "Today" comes from the CurrentDate app setting, not the system clock.
 */
using System;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Licensing;

internal class LicenseKeyLicenceProviderForCivilTimeSheet : ICivilDateLicenseProvider {
	private readonly LicenseKeyLicenseProvider _licenseProvider;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly string _productName = "LicensedProduct";

	public LicenseKeyLicenceProviderForCivilTimeSheet(LicenseKeyLicenseProvider licenseProvider, GlobalAppSettings globalAppSettings) {
		_licenseProvider = licenseProvider;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// Validates the license key against the installation identifier.
	/// </summary>
	/// <param name="identifier">The identifier the license key must be issued for.</param>
	/// <param name="licenseKey">The license key to validate.</param>
	/// <returns>The license details, or null if the key is not valid for the identifier.</returns>
	public LicenseValidationResult? ValidateLicense(string identifier, string licenseKey) {
		DateOnly today = _globalAppSettings.GetSnapshot(null, false).Get<DateOnly>("CurrentDate");

		// This also sets the provider's static options to this product name, so the change is
		// shared with every other caller of that provider. A null result means the key did not
		// decode.
		ProductLicense? license = _licenseProvider.ValidateLicenseKey(_productName, licenseKey);
		if (license == null) {
			return null;
		}

		var licenseData = new LicenseData(license.DecodedKey);
		// The computed identifier is left-padded with zeros to three characters; for example "7"
		// becomes "007".
		bool identifierMatches = licenseData.Identifier == LicenseUtilities.ComputeIdentifier(identifier).PadLeft(3, '0');
		if (!identifierMatches) {
			return null;
		}

		// Expired is true only when the expiration date is strictly before today, so a key is not
		// yet expired on its expiration day itself.
		return new LicenseValidationResult(
			licenseData.ExpirationDate < today,
			licenseData.ExpirationDate,
			licenseData.UserCount,
			LicenseKeyHashGenerator.GenerateHash(licenseKey));
	}

	private class LicenseData {
		private readonly string _identifier;
		private readonly DateOnly _expirationDate;
		private readonly int? _userCount;

		public string Identifier => _identifier;

		public DateOnly ExpirationDate => _expirationDate;

		public int? UserCount => _userCount;

		/// <summary>
		/// The decoded text needs at least six characters: three for the identifier and three for a
		/// day offset from the base date. Only a length of exactly 10 carries a four-character user
		/// count; any other length leaves UserCount null.
		/// </summary>
		public LicenseData(string data) {
			_identifier = data.Substring(0, 3);
			_expirationDate = new DateOnly(2000, 1, 1).AddDays(DecodeDays(data.Substring(3, 3)));
			int? userCount;
			if (data.Length != 10) {
				userCount = null;
			} else {
				userCount = DecodeUserCount(data.Substring(6, 4));
			}
			_userCount = userCount;
		}

		private static int DecodeDays(string text) {
			byte[] digits = SerialNumberEncoding.ToDigits(text);
			// The three digits are read as base 32, most significant first. For example, digits 0,
			// 1, 5 give 0*1024 + 32 + 5 = 37 days after the base date.
			return digits[0] * 32 * 32 + digits[1] * 32 + digits[2];
		}

		private static int DecodeUserCount(string text) {
			byte[] digits = SerialNumberEncoding.ToDigits(text);
			// This uses the same scheme with four digits. For example, digits 0, 0, 2, 3 give 2*32
			// + 3 = 67 users.
			return digits[0] * 32 * 32 * 32 + digits[1] * 32 * 32 + digits[2] * 32 + digits[3];
		}
	}
}
