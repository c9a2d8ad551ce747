namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Whether the server keeps the data of many tenants (each with its own users and settings) or of one.
/// </summary>
public interface IMultitenancySettings
{
    bool Enabled { get; }
}
