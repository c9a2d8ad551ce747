namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The registered license while its key is valid and not expired, with what the key grants.
/// </summary>
internal record CurrentLicense(StoredLicense License, LicenseData Data)
{
    public LicenseLimits Limits => new(Data.Quantity ?? 1);
}
