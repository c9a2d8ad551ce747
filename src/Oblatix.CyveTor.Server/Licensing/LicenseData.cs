namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// What a valid license key grants: the number of active users (null where the key has none), the date it expires,
/// whether it has expired, and the hash of the key.
/// </summary>
internal record LicenseData(int? Quantity, DateOnly? ProductKeyExpires, bool Expired, string LicenseKeyHash);
