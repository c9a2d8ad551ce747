namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Checks a license key against the license name it was issued for; null where the key is not valid for the name.
/// </summary>
internal class LicenseDataProvider(ICivilDateLicenseProvider civilDateLicenseProvider, TimeProvider timeProvider) : ILicenseDataProvider
{
    public LicenseData Get(string licenseName, string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseName) || string.IsNullOrWhiteSpace(licenseKey))
        {
            return null;
        }

        var result = civilDateLicenseProvider.ValidateLicense(licenseName.Trim(), licenseKey.Trim());
        if (result == null)
        {
            return null;
        }

        // The validator compares the expiry with the CurrentDate setting; the clock is compared too, so that no setting
        // moves a key past its expiry.
        var today = DateOnly.FromDateTime(timeProvider.GetUtcNow().UtcDateTime);
        return new LicenseData(result.UserCount, result.ExpirationDate, result.Expired || result.ExpirationDate < today, result.LicenseKeyHash);
    }
}
