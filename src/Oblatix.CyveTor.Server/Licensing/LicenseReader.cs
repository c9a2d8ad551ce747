namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Reads the registered license and checks its key. Without a license, or where its key is not valid or has expired,
/// there is no current license (then one active user is allowed).
/// </summary>
internal class LicenseReader(LicenseDatabase licenseDatabase, ILicenseDataProvider licenseDataProvider)
{
    public CurrentLicense GetCurrent()
    {
        // Callers read the license synchronously, and the document database is asynchronous only.
        var stored = licenseDatabase.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (stored == null)
        {
            return null;
        }

        var data = licenseDataProvider.Get(stored.LicenseName, stored.LicenseKey);
        return data == null || data.Expired ? null : new CurrentLicense(stored, data);
    }
}
