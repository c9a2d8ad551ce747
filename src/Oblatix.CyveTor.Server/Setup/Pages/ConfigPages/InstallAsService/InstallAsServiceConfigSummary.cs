/*
 * Builds the Windows service card. Its value, its button label and its button action all depend on
 * one check, made when the card is built, of whether the service is installed.
 */
using System.Runtime.Versioning;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;

/// <summary>
/// Summary card (Windows) of whether the server runs as a Windows service, with a button that installs or
/// uninstalls the service.
/// </summary>
[SupportedOSPlatform("windows")]
public class InstallAsServiceConfigSummary(TranslationCache translationCache) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        // Checked once here; the button action and both texts use this captured value, so they
        // agree with each other until the card is built again.
        var isInstalled = WindowsServiceHelper.IsInstalled();
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.serviceTitle") ?? "Windows service",
            isInstalled
                ? translation.Mapper.GetValueOrDefault("setup.serviceInstalled") ?? "Installed"
                : translation.Mapper.GetValueOrDefault("setup.serviceNotInstalled") ?? "Not installed",
            translation.Mapper.GetValueOrDefault("setup.serviceDescription") ?? "As a Windows service, CyveTor Server starts with Windows.",
            "server",
            _ =>
            {
                // If the service was installed at build time, the button uninstalls it; otherwise
                // it installs it. A false result from either helper call becomes an
                // InvalidOperationException whose message names the step that failed.
                if (!(isInstalled ? WindowsServiceHelper.Uninstall() : WindowsServiceHelper.Install()))
                    throw new InvalidOperationException(isInstalled ? "The Windows service could not be uninstalled." : "The Windows service could not be installed.");
            },
            isInstalled
                ? translation.Mapper.GetValueOrDefault("setup.uninstallService") ?? "Uninstall"
                : translation.Mapper.GetValueOrDefault("setup.installService") ?? "Install");
    }
}
