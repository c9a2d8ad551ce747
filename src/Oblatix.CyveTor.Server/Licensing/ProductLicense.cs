namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// A decoded, valid license key: the key, its serial number (<see cref="DecodedKey"/>), the company it was issued to
/// and its rule extension.
/// </summary>
internal class ProductLicense(string licenseKey, string decodedKey, string companyName, int ruleExtension) : System.ComponentModel.License
{
    public override string LicenseKey => licenseKey;

    public string DecodedKey => decodedKey;

    public string CompanyName => companyName;

    public int RuleExtension => ruleExtension;

    public override void Dispose() => GC.SuppressFinalize(this);
}
