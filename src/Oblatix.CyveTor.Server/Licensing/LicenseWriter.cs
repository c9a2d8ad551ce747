namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Registers a license on the server, in place of the one before; its key is checked whenever the license is read.
/// </summary>
internal class LicenseWriter(LicenseDatabase licenseDatabase)
{
    public Task SaveLicenseAsync(StoredLicense license, CancellationToken cancellationToken) => licenseDatabase.SaveAsync(license, cancellationToken);
}
