namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The product license keys are for, and how their serial number is kept: the serial number (<see cref="Name"/>), its
/// length in bytes (<see cref="Seed"/>) and the text encoding of keys. Key generation fills in the encoded and
/// encrypted forms of the name.
/// </summary>
internal class LicenseKeyOptions
{
    public string ProductName { get; private set; } = LicenseProviderStatus.DefaultProductName;

    public string Name { get; set; }

    public int Seed { get; set; } = 7;

    public LicenseKeyEncoding KeyEncoding { get; set; } = LicenseKeyEncoding.Base32;

    public string EncodedName { get; set; }

    public string EncryptedName { get; set; }

    public void SetProductName(string productName) => ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
}
