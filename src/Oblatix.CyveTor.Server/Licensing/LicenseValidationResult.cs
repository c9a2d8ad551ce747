namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// A license key valid for its identifier: whether it has expired, its expiry date, its user count (null where the
/// key has none) and the hash of the key.
/// </summary>
internal record LicenseValidationResult(bool Expired, DateOnly ExpirationDate, int? UserCount, string LicenseKeyHash);
