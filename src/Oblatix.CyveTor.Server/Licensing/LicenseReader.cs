namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Reads the registered license and checks its key. Without a license, or where its key is not valid or has expired,
/// there is no current license (then one active user is allowed).
/// </summary>
internal class LicenseReader(LicenseDatabase licenseDatabase, ILicenseDataProvider licenseDataProvider)
{
    /// <summary>
    /// What a trial shows: no more than is allowed without a license.
    /// </summary>
    private static readonly LicenseData TrialData = new(1, null, false, null);

    public async Task<CurrentLicense> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var stored = await licenseDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
        if (stored == null)
        {
            return null;
        }

        var data = licenseDataProvider.Get(stored.LicenseName, stored.LicenseKey);
        return data == null || data.Expired ? null : new CurrentLicense(stored, data);
    }

    /// <summary>
    /// The registered license with what its key grants, expired or not; null where none is registered or its key is
    /// not valid for its name.
    /// </summary>
    public async Task<LicenseDetails> ReadLicenseDetailsAsync(CancellationToken cancellationToken) =>
        GetDetails(await licenseDatabase.GetAsync(cancellationToken).ConfigureAwait(false));

    // The license controller reads the license synchronously, and the document database is asynchronous only.
    public LicenseDetails ReadLicenseDetails() => GetDetails(licenseDatabase.GetAsync(CancellationToken.None).GetAwaiter().GetResult());

    private LicenseDetails GetDetails(StoredLicense stored)
    {
        if (stored?.Type == LicenseType.Trial)
        {
            return new LicenseDetails(stored, TrialData);
        }

        var data = stored == null ? null : licenseDataProvider.Get(stored.LicenseName, stored.LicenseKey);
        return data == null ? null : new LicenseDetails(stored, data);
    }
}
