namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Validates license keys issued for an identifier, giving their expiry date and user count.
/// </summary>
internal interface ICivilDateLicenseProvider
{
    LicenseValidationResult ValidateLicense(string identifier, string licenseKey);
}
