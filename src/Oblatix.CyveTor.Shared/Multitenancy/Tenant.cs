namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// The tenant whose data is current: on a multitenant server the user owning it, else no user (the one tenant).
/// </summary>
public record Tenant(int? UserId)
{
    public static Tenant Single { get; } = new((int?)null);
}
