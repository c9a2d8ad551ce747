/*
 * Builds the summary card for the protocol setting. The card holds a translated title and
 * description, the protocol from the current global settings snapshot as its value, the lock icon,
 * and an action that opens the HTTPS page.
 */
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

/// <summary>
/// Summary card (Windows) of the protocol the server listens with (setting <c>web.host.protocol</c>), opening the
/// HTTPS page.
/// </summary>
public class HttpsConfigSummary(TranslationCache translationCache, SettingsFileUpdater settingsFileUpdater) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.httpsTitle") ?? "HTTPS",
            new WebHostConfiguration(settingsFileUpdater.GetSnapshot()).Protocol,
            translation.Mapper.GetValueOrDefault("setup.httpsDescription") ?? "With HTTPS, browsers and trackers reach the server over an encrypted connection.",
            "lock",
            nm => nm.NavigateTo(Urls.Https()));
    }
}
