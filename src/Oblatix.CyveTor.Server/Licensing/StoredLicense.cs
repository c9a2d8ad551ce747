namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The license registered on the server, as the license request stored it: its type, name and key. A trial has no
/// key, and a registered license counts only while <see cref="LicenseReader"/> finds its key valid.
/// </summary>
internal record StoredLicense(LicenseType Type, string LicenseName, string LicenseKey)
{
    public static StoredLicense Trial { get; } = new(LicenseType.Trial, null, null);

    public static StoredLicense RegisteredForTest(string licenseName, string licenseKey) => new(LicenseType.Professional, licenseName, licenseKey);
}
