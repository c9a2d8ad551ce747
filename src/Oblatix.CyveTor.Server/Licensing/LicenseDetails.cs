namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The registered license as the license page shows it: the stored license and what its key grants.
/// </summary>
internal record LicenseDetails(StoredLicense License, LicenseData Info);
