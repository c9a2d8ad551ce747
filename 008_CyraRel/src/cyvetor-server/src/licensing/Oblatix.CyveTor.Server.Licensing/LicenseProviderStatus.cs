/*
 * Holds the texts the license provider formats into messages and captions when reading or saving a
 * license file fails or a license is rejected. Each text starts empty.
 */
namespace Oblatix.CyveTor.Server.Licensing;

internal static class LicenseProviderStatus
{
	public static string UnableToReadLicenseFile = string.Empty;
	public static string UnableToReadLicenseFileCaption = string.Empty;
	public static string CannotSaveLicenseFile = string.Empty;
	public static string CannotSaveLicenseFileCaption = string.Empty;
	public static string InvalidLicence = string.Empty;
	public static string InvalidLicenceCaption = string.Empty;
	public static string DefaultProductName = string.Empty;
}
