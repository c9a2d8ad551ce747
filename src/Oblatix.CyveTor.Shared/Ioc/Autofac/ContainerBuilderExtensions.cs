using Autofac;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// Adds the builder's registrations to a container that is already built (an <see cref="UpdatableContainer"/>).
    /// </summary>
    public static void UpdateContainer(this ContainerBuilder builder, IContainer container) =>
        ((UpdatableContainer)container).Update(builder);
}
