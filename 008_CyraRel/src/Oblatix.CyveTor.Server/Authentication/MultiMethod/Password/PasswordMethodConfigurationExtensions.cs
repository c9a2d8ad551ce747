using Autofac;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

public static class PasswordMethodConfigurationExtensions
{
    /// <summary>
    /// Registers the password authentication method with the container builder.
    /// </summary>
    public static ContainerBuilder RegisterPasswordMethod(this ContainerBuilder builder)
    {
        // A single provider instance is shared for the container's lifetime and is exposed only as
        // IAuthMethodProvider.
        builder.RegisterType<PasswordAuthMethodProvider>()
            .As<IAuthMethodProvider>()
            .SingleInstance();
        
        // Returns the builder so registrations can be chained.
        return builder;
    }
}
