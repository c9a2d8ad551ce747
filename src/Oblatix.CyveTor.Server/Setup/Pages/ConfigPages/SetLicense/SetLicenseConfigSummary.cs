/*
 * Builds the license card from the stored license details read through LicenseReader. The card's
 * value text depends on whether a license exists, whether it is a trial, its quantity and whether
 * it has expired. The card's action opens the license page.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

/// <summary>
/// Summary card of the registered license as the license check reads it (none: one active user), opening the
/// license page.
/// </summary>
public class SetLicenseConfigSummary(TranslationCache translationCache, ISetupDatabaseServiceProvider setupDatabaseServiceProvider) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        var details = await setupDatabaseServiceProvider.GetRequiredService<LicenseReader>().ReadLicenseDetailsAsync(cancellationToken);
        // Example: with no stored license the value is "No license: 1 active user", and a trial
        // gives "Trial". A license named "Lab" for 25 users that has expired gives "Lab, 25
        // (expired)", and a null quantity shows "∞" in place of the number.
        var value = details == null
            ? translation.Mapper.GetValueOrDefault("setup.noLicense") ?? "No license: 1 active user"
            : details.License.Type == LicenseType.Trial
                ? translation.Mapper.GetValueOrDefault("setup.trialLicense") ?? "Trial"
                : $"{details.License.LicenseName}, {details.Info.Quantity?.ToString() ?? "∞"}" +
                  (details.Info.Expired ? $" ({translation.Mapper.GetValueOrDefault("setup.licenseExpired") ?? "expired"})" : "");
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.licenseTitle") ?? "License",
            value,
            translation.Mapper.GetValueOrDefault("setup.licenseDescription") ?? "Enter the license name and key you received. Without a license, one user can be active.",
            "key-round",
            nm => nm.NavigateTo(Urls.SetLicense()));
    }
}
