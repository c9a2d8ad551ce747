/*
 * Registers the security services with Autofac, each as a single instance shared by the whole
 * container. UserContextAccessor is exposed under four interfaces, so every consumer of them reads
 * and writes the same async-local user context. AuthorizerCache and ServerRoleDatabase are exposed
 * as themselves and as an interface, so both kinds of lookup reach one object. Resource name
 * providers are found by scanning this assembly, and a factory keyed by resource type is
 * registered for them.
 */
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Security.ServerRoles;

namespace Oblatix.CyveTor.Server.Security;

public class SecurityModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterType<UserContextFactory>()
            .SingleInstance();

        builder
            .RegisterType<UserContextAccessor>()
            .As<IUserContextScopeFactory>()
            .As<IUserAccessor>()
            .As<IAuthorizationTokenAccessor>()
            .As<ISettingsScopesAccessor>()
            .SingleInstance();

        builder
            .RegisterType<AuthorizationReader>()
            .SingleInstance();

        builder
            .RegisterType<AuthorizerCache>()
            .AsSelf()
            .As<ICacheThingsAsync>()
            .SingleInstance();

        builder
            .RegisterType<ServerRoleDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();

        builder
            .RegisterType<AdministratorRoleGuard>()
            .SingleInstance();

        builder
            .RegisterType<ResourceService>()
            .SingleInstance();

        // Every IResourceNameProvider implementation in the executing assembly is registered, each
        // as a single instance.
        builder.RegisterServiceProviders<IResourceNameProvider>(r => r.SingleInstance(),
            System.Reflection.Assembly.GetExecutingAssembly());

        builder.RegisterServiceProviderFactory<ResourceType, IResourceNameProvider>()
            .SingleInstance();

        builder
            .RegisterType<SecurityServiceFactory>()
            .SingleInstance();

        builder
            .RegisterType<PasswordHasher>()
            .SingleInstance();

        builder
            .RegisterType<PasswordRehasher>()
            .SingleInstance();

        builder
            .RegisterType<TokenGenerator>()
            .SingleInstance();

        // Registered only on Windows; SecurityServiceFactory also checks the operating system
        // before creating it.
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsSecurity>().SingleInstance();
        }

        builder.RegisterType<CyveTorSecurity>().SingleInstance();
    }
}
