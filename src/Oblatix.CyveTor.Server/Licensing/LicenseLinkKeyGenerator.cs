namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Reads the license key of a link: the service token is a license key issued for the server's unique id. Null where
/// it is not valid for that id.
/// </summary>
internal class LicenseLinkKeyGenerator(ICivilDateLicenseProvider civilDateLicenseProvider, TimeProvider timeProvider)
{
    public LicenseKeyInfo GetLicenseKey(string serverUniqueId, string serviceToken)
    {
        if (string.IsNullOrEmpty(serverUniqueId) || string.IsNullOrEmpty(serviceToken))
        {
            return null;
        }

        var result = civilDateLicenseProvider.ValidateLicense(serverUniqueId, serviceToken);
        if (result == null)
        {
            return null;
        }

        // As in LicenseDataProvider: the clock is compared too, not only the CurrentDate setting.
        var today = DateOnly.FromDateTime(timeProvider.GetUtcNow().UtcDateTime);
        return new LicenseKeyInfo(!result.Expired && result.ExpirationDate >= today, result.ExpirationDate, result.UserCount, serviceToken);
    }
}
