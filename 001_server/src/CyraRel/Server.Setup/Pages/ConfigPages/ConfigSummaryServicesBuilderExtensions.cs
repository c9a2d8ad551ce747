/*
 * Registers the setup's configuration summaries as singletons under one interface, so resolving
 * all registrations yields them in the order added here. The authentication, install-as-service
 * and HTTPS summaries are added only on Windows.
 */
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public static class ConfigSummaryServicesBuilderExtensions
{
    /// <summary>
    /// The call order matters because it is the order in which summaries come back when all
    /// registrations are resolved, so a new summary's position here is its position in that
    /// sequence.
    /// </summary>
    public static void AddConfigSummaries(
        this IServiceCollection services)
    {
        services.AddSingleton<IConfigSummary, SetLicenseConfigSummary>();

        // Skipped on other platforms. On Linux, for example, five summaries are registered instead
        // of eight.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IConfigSummary, AuthenticationTypeConfigSummary>();

        services.AddSingleton<IConfigSummary, AddAdministratorConfigSummary>();

        if (OperatingSystem.IsWindows())
            services.AddSingleton<IConfigSummary, InstallAsServiceConfigSummary>();

        services.AddSingleton<IConfigSummary, PortNumberConfigSummary>();
        
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IConfigSummary, HttpsConfigSummary>();

        services.AddSingleton<IConfigSummary, LanguageConfigSummary>();
        services.AddSingleton<IConfigSummary, ConnectionStringsConfigSummary>();
    }
}
