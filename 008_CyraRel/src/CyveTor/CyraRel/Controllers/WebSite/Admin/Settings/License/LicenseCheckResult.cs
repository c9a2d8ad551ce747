/*
 * Carries the result of a license key check back to the admin page: an error code on failure, or
 * the upgrade expiry date and quantity on success.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
{
    public string? ErrorMessage { get; } = errorMessage;
    public DateTime? FreeUpgradeExpirationDate { get; } = freeUpgradeExpirationDate;
    public int? Quantity { get; } = quantity;

    /// <summary>
    /// Preset results leave every field null except the error code, if any.
    /// </summary>
    public static LicenseCheckResult Null = new(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
    public static LicenseCheckResult Expired = new("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
}
