namespace Oblatix.CyveTor.Shared.AppSettings;

public static class MultitenancySettingsExtensions
{
    /// <summary>
    /// Whether the server keeps several tenants' data (setting <c>multitenancy.enabled</c>; a server on the customer's
    /// premises has one).
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");
}
