namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The license registered on the server, as the license request stored it: its type, name and key.
/// </summary>
internal record StoredLicense(LicenseType Type, string LicenseName, string LicenseKey);
