namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The server's license from its stored link: not linked, or linked with the key information of its service token.
/// </summary>
internal record ServerLicense(LicenseLink Link, LicenseKeyInfo KeyInfo)
{
    public static readonly ServerLicense NotLinked = new(LicenseLink.NotLinked, null);
}
