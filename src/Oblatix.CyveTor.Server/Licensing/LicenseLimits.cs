namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// The limits a license sets: how many users may be active (not archived).
/// </summary>
internal record LicenseLimits(int MaxNormalUsers);
