namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Gives the tenant of the current context.
/// </summary>
public interface ITenantAccessor
{
    Tenant Tenant { get; }
}
