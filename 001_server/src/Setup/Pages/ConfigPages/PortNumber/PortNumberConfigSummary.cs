/*
 * Builds the port page's card for the setup summary. The title and description come from
 * translations, the value comes from the "web.host.portNumber" setting, and the action navigates
 * back to the port page. Each text has a fixed fallback, and the value falls back to "8080" when
 * the setting is absent, matching the port page's default.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

// Summary card for the port page: shows the configured port and links back to the port page for editing.
public class PortNumberConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public PortNumberConfigSummary(
        TranslationCache translationCache,
        SettingsFileUpdater settingsFileUpdater)
    {
        _translationCache = translationCache;
        _settingsFileUpdater = settingsFileUpdater;
    }

    /// <summary>
    /// The token is only passed to the translation lookup; the settings snapshot is read
    /// synchronously.
    /// </summary>
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(
        CancellationToken cancellationToken)
    {
        Translation translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        return
            new ConfigSummaryViewModel(
                Title: translation.Mapper.GetValueOrDefault("setup.portTitle") ?? "Port",
                Value: _settingsFileUpdater.GetSnapshot().Get<string?>("web.host.portNumber") ?? "8080",
                Description:
                translation.Mapper.GetValueOrDefault("setup.portDescription") ??
                "CyveTor Server is a web server, which responds to requests on the specified port.",
                IconName: "ethernet-port",
                Action: static nm => nm.NavigateTo(Urls.PortNumber()));
    }
}
