/*
 * License details returned to the admin page; for a trial only the type and quantity are set, and
 * the other fields stay null.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
    public string LicenseType { get; set; } //(license|trial)
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
