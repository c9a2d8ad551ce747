namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

/// <summary>
/// Marks a class as the provider of a service for a key (e.g. a resource type or a storage name); see
/// <see cref="ServiceProviderRegistrationExtensions"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ServiceProviderAttribute(object key) : Attribute
{
    public object Key { get; } = key;
}
