/*
 * Registers user-related services with an Autofac container builder and returns the builder so
 * calls can be chained. Most of these services are single instances shared for the container's
 * lifetime.
 */
using Autofac;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Registers user services.
/// </summary>
public static class UsersConfigurationExtensions
{
    public static ContainerBuilder RegisterUsers(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot, bool isCloud)
    {
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<WindowsDomainDirectory>().As<IWindowsDomainDirectory>().SingleInstance();
        builder.RegisterType<WindowsDirectorySearch>().As<IWindowsDirectorySearch>().SingleInstance();
        builder.RegisterType<WindowsKerberosLogon>().As<IWindowsKerberosLogon>().SingleInstance();
        // This type is registered as itself only, so consumers must depend on the concrete class.
        builder.RegisterType<WindowsKerberosAccountCheck>().AsSelf().SingleInstance();
        builder.RegisterType<WindowsDomainAccountReader>().As<IWindowsDomainAccountReader>().SingleInstance();
        builder.RegisterType<WindowsLocalDirectory>().As<IWindowsLocalDirectory>().SingleInstance();
        builder.RegisterType<WindowsLocalAccountReader>().As<IWindowsLocalAccountReader>().SingleInstance();

        // RequestUserHelper gets one instance per lifetime scope, so each scope, such as a
        // per-request scope, has its own instance while the other services are shared.
        builder.RegisterType<RequestUserHelper>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
        // The service can be resolved both as IUserService and as UserService, and both resolve to
        // one shared instance.
        builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();

        return builder;
    }
}
