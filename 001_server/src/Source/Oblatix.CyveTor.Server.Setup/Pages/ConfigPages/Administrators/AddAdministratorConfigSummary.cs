/*
 * Builds the administrators tile for the setup configuration summary. It reads the authentication
 * type, counts the administrators that apply to that type and looks up the translated title and
 * description, using English fallbacks when a key is missing. The tile shows the count, links to
 * the multi-method overview or to the add-administrator page depending on the type, and passes
 * true as its last argument when no administrator exists. For example, with no administrators the
 * tile shows "0" and that flag is true.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public class AddAdministratorConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly SetupAdministrationService _setupAdministrationService;

    public AddAdministratorConfigSummary(TranslationCache translationCache, SetupAdministrationService setupAdministrationService)
    {
        _translationCache = translationCache;
        _setupAdministrationService = setupAdministrationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var authenticationType = await _setupAdministrationService.GetAuthenticationTypeAsync(cancellationToken)
            .ConfigureAwait(false);
        // The same comparison drives both the navigation target and the counting path in
        // GetAdministratorsCountAsync.
        var isMultiMethod = authenticationType == "MultiMethod";
        var administratorsCount = await GetAdministratorsCountAsync(authenticationType, cancellationToken)
            .ConfigureAwait(false);
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.adminTitle") ?? "Administrators",
            administratorsCount.ToString(),
            translation.Mapper.GetValueOrDefault("setup.adminDescription") ?? "You can have more than 1 administration.",
            "user-cog-2",
            nm => nm.NavigateTo(
                isMultiMethod ? Urls.MultiMethodAdministratorsOverview() : Urls.AddAdministrator()),
            null,
            administratorsCount < 1);
    }

    /// <summary>
    /// In multi-method mode every administrator user counts, whatever its user type. In every other
    /// mode only administrators whose user type matches the authentication type are counted.
    /// </summary>
    private async Task<int> GetAdministratorsCountAsync(string authenticationType, CancellationToken cancellationToken)
    {
        if (authenticationType == "MultiMethod")
        {
            var multiMethodAdministrators = await _setupAdministrationService.GetAdministratorUsersAsync(cancellationToken)
                .ConfigureAwait(false);
            return multiMethodAdministrators.Length;
        }

        var administrators = await _setupAdministrationService
            .GetAdministratorsAsync(authenticationType, cancellationToken).ConfigureAwait(false);
        return administrators.Length;
    }
}
