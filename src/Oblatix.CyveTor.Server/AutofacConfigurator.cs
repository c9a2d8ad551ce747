using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.Encryption;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.UiHandlers;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Builds the server's root container: settings, start-up arguments, runtime context, logging, the modules, the
/// server's other components and the startup services in the order they start.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments,
    ServerRuntimeContext runtimeContext)
{
    private static readonly Assembly MainAssembly = typeof(AutofacConfigurator).Assembly;

    // The startup services whose order matters, in that order; the others start after them and before the web host.
    private static readonly Type[] OrderedStartupServices =
    [
        typeof(StorageConfigurationStartupService),
        typeof(ServerDatabaseInitializationService),
        typeof(ServerEnvironmentIdStartupService),
        typeof(UserCache),
        typeof(SignInSystemSwitchStartupService),
        typeof(EffectiveAuthenticationTypeStartupService),
        typeof(MultiMethodCredentialsStartupService),
        typeof(MultiMethodApplicationsStartupService),
        typeof(AddAdministratorStartupService),
    ];

    public IServiceProvider Configure()
    {
        SettingsTimeProvider.Current = new SettingsTimeProvider(appSettings);
        var builder = new ContainerBuilder();
        RegisterComponents(builder);
        RegisterKnownComponents(builder);

        builder.RegisterType<StartupServiceController>().SingleInstance();
        var startupServices = MainAssembly.GetTypes().Where(t => IsComponent(t) && typeof(IStartupService).IsAssignableFrom(t));
        foreach (var startupService in OrderedStartupServices
                     .Concat(startupServices.Except(OrderedStartupServices).Except([typeof(WebHostStartupService)]).OrderBy(t => t.Name))
                     .Append(typeof(WebHostStartupService)))
        {
            builder.RegisterType(startupService).AsSelf().As<IStartupService>().SingleInstance();
        }

        return new AutofacServiceProvider(UpdatableContainer.Build(builder));
    }

    private static void RegisterSubject<T>(ContainerBuilder builder) =>
        builder.RegisterType<Subject<T>>().As<IObservable<T>>().As<IObserver<T>>().SingleInstance();

    /// <summary>
    /// The settings, arguments and runtime context, the modules and the other registrations made by hand.
    /// </summary>
    private void RegisterKnownComponents(ContainerBuilder builder)
    {
        var snapshot = appSettings.GetSnapshot();
        builder.RegisterInstance(appSettings).ExternallyOwned();
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(startupArguments).ExternallyOwned();
        builder.RegisterInstance(runtimeContext).AsSelf().As<RuntimeContext>().ExternallyOwned();
        builder.RegisterInstance(SettingsTimeProvider.Current).As<TimeProvider>().ExternallyOwned();
        builder.Register(c => new WebHostConfiguration(c.Resolve<GlobalAppSettings>().GetSnapshot())).SingleInstance();
        var services = new ServiceCollection().AddHttpClient().AddHttpContextAccessor();
        if (HostRewriteHandler.Read(snapshot) is { } hostRewrites)
        {
            services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new HostRewriteHandler(hostRewrites)));
        }

        builder.Populate(services);
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddFileLogger(ApplicationLog.Writer!))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        // SmtpMailSender and WebMailSender are mail senders too; MailSender chooses between them.
        builder.RegisterType<MailSender>().As<IMailSender>().SingleInstance();
        builder.RegisterType<TenantAccessor>().As<ITenantAccessor>().As<ITenantScopeFactory>().SingleInstance();
        // AI tagging runs on after the request that starts it: in a scope of the server's root, not of the request.
        builder.RegisterType<AiTagBackgroundRunner>().SingleInstance();
        RegisterSubject<TagCombinationListSourceSettingsChanged>(builder);
        RegisterSubject<TagCombinationListFileUpdateCheckComplete>(builder);

        // Screenshots are stored on the local disk unless the settings name another storage, whose provider registers it.
        builder.RegisterType<LocalDiskScreenshotStorageProvider>().As<IScreenshotStorageProvider>().SingleInstance();
        var screenshotStorage = MainAssembly.GetTypes().SingleOrDefault(t =>
            t.GetCustomAttribute<ScreenshotStorageServiceProviderAttribute>()?.Name == snapshot.GetScreenshotStorageProviderName());
        if (screenshotStorage != null)
        {
            ((IScreenshotStorageServiceProvider)Activator.CreateInstance(screenshotStorage)!).RegisterServices(builder);
        }
        builder.RegisterModule<HostingModule>();
        builder.RegisterModule(new DatabaseModule(snapshot));
        builder.RegisterModule<DatabaseLockingModule>();
        builder.RegisterModule<SecurityModule>();
        builder.RegisterModule<CyveTorAuthenticationModule>();
        builder.RegisterModule<TimelinesModule>();
        builder.RegisterModule<ServerApiModule>();
        builder.RegisterModule<EncryptionModule>();
        builder.RegisterModule<AttendanceModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<LicenseKeyLicenseProviderFactory>();
        builder.RegisterModule<PluginsModule>();
        builder.RegisterUsers(snapshot, runtimeContext.IsCloud);
        builder.RegisterMultiMethodAuthentication();
        builder.RegisterServerTagging();
        builder.RegisterServerMcp();
        builder.RegisterServerTimelinePages();
        builder.RegisterUiHandlers();
        builder.RegisterRequestHandlers(MainAssembly);
    }

    /// <summary>
    /// Registers the server's components that no module registers, as themselves and as their own interfaces: one
    /// per request where they depend on something that is per request, else one for the server.
    /// </summary>
    private void RegisterComponents(ContainerBuilder builder)
    {
        var moduleBuilder = new ContainerBuilder();
        RegisterKnownComponents(moduleBuilder);
        var moduleRegistrations = moduleBuilder.Build().ComponentRegistry.Registrations.ToArray();
        var perRequest = moduleRegistrations
            .Where(r => r.Lifetime is CurrentScopeLifetime)
            .SelectMany(r => r.Services.OfType<TypedService>().Select(s => s.ServiceType).Append(r.Activator.LimitType))
            .Append(typeof(IWebRequest))
            .ToHashSet();
        var moduleTypes = moduleRegistrations.Select(r => r.Activator.LimitType).ToHashSet();
        var components = MainAssembly.GetTypes()
            .Where(t => IsComponent(t) && !moduleTypes.Contains(t) && !typeof(IStartupService).IsAssignableFrom(t))
            .ToDictionary(t => t, t => t.GetInterfaces().Where(IsOwnService).ToArray());

        bool added;
        do
        {
            added = false;
            foreach (var (type, interfaces) in components.Where(c => !perRequest.Contains(c.Key)))
            {
                if (type.GetConstructors().SelectMany(c => c.GetParameters()).Any(p => DependsOn(p.ParameterType, perRequest)))
                {
                    perRequest.Add(type);
                    perRequest.UnionWith(interfaces);
                    added = true;
                }
            }
        } while (added);

        foreach (var (type, interfaces) in components)
        {
            var registration = builder.RegisterType(type).AsSelf().As(interfaces);
            if (perRequest.Contains(type))
            {
                registration.InstancePerLifetimeScope();
            }
            else
            {
                registration.SingleInstance();
            }
        }
    }

    private static bool IsComponent(Type type) =>
        type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } &&
        (!type.IsNested || type.IsNestedPublic) &&
        !type.IsDefined(typeof(CompilerGeneratedAttribute)) &&
        type.GetConstructors().Length > 0 &&
        !typeof(Exception).IsAssignableFrom(type) &&
        !typeof(Attribute).IsAssignableFrom(type) &&
        !typeof(Delegate).IsAssignableFrom(type) &&
        !typeof(IModule).IsAssignableFrom(type) &&
        !typeof(IComponent).IsAssignableFrom(type);

    private static bool IsOwnService(Type type) =>
        type != typeof(IStartupService) &&
        (type.IsGenericType && type.GetGenericTypeDefinition() is var definition &&
         (definition == typeof(IObservable<>) || definition == typeof(IObserver<>)) ||
         type.Namespace?.StartsWith("System", StringComparison.Ordinal) == false &&
         type.Namespace?.StartsWith("Microsoft", StringComparison.Ordinal) == false &&
         type.Namespace?.StartsWith("OpenIddict", StringComparison.Ordinal) == false);

    private static bool DependsOn(Type type, HashSet<Type> perRequest) =>
        perRequest.Contains(type) ||
        type.Namespace?.StartsWith("OpenIddict", StringComparison.Ordinal) == true ||
        type.IsGenericType && type.GetGenericArguments().Any(a => DependsOn(a, perRequest)) ||
        type.IsArray && DependsOn(type.GetElementType()!, perRequest);
}
