/*
 * Builds the display-language card of the setup overview from the current translation, the global
 * display language code and the list of known languages, and navigates to the language page when
 * chosen.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

/// <summary>
/// Summary card of the server's display language (setting <c>display.language</c>), opening the language page.
/// </summary>
public class LanguageConfigSummary(TranslationCache translationCache, GlobalAppSettings appSettings, LanguagesEnumerator languagesEnumerator) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        var code = appSettings.GetSnapshotForGlobalScope().GetDisplayLanguage();
        // Title and description fall back to English text when the translation lacks the key. The
        // code is matched ignoring case, so "EN" finds a language with code "en"; an unknown code
        // is shown as it is.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.languageTitle") ?? "Language",
            languagesEnumerator.GetAllLanguages().FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.Name ?? code,
            translation.Mapper.GetValueOrDefault("setup.languageDescription") ?? "The language of CyveTor Server's pages and emails.",
            "languages",
            nm => nm.NavigateTo(Urls.Language()));
    }
}
