/*
 * Builds the setup summary card for the port number. It combines a translated title and
 * description (each with an English fallback), the current "web.host.portNumber" value from a
 * settings snapshot, an icon name, and an action that navigates to the port page. The value shows
 * "8080" when no port is set. Translations are loaded on each call, using the caller's
 * cancellation token.
 */
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber
{
    public class PortNumberConfigSummary(
        TranslationCache translationCache,
        SettingsFileUpdater settingsFileUpdater) : IConfigSummary
    {
        private readonly TranslationCache _translationCache = translationCache;
        private readonly SettingsFileUpdater _settingsFileUpdater = settingsFileUpdater;

        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
            // The arguments are positional: title, value, description, icon and navigation action.
            // Their order must match the ConfigSummaryViewModel constructor.
            return new ConfigSummaryViewModel(
                translation.Mapper.GetValueOrDefault("setup.portTitle") ?? "Port",
                _settingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080",
                translation.Mapper.GetValueOrDefault("setup.portDescription") ?? "CyveTor Server is a web server, which responds to requests on the specified port.",
                "ethernet-port",
                (nav) => nav.NavigateTo(Urls.PortNumber())
            );
        }
    }
}
