/*
 * Builds the setup overview card for the database from translated texts, with English fallbacks,
 * and the connection info key of the database provider. Choosing the card opens the database
 * provider page.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

/// <summary>
/// Summary card of the database that the server uses (settings <c>database.provider</c> and
/// <c>database.connectionString</c>, shown without credentials), opening the database pages.
/// </summary>
public class ConnectionStringsConfigSummary(TranslationCache translationCache, ISetupDatabaseServiceProvider setupDatabaseServiceProvider) : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        // The connection info key is read from setup's service provider on each call, so after
        // setup changes the database the card shows the new one.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.databaseTitle") ?? "Database",
            setupDatabaseServiceProvider.GetRequiredService<DatabaseProvider>().ConnectionInfoKey,
            translation.Mapper.GetValueOrDefault("setup.databaseProviderDescription") ?? "Choose the database in which CyveTor Server keeps its data.",
            "database",
            nm => nm.NavigateTo(Urls.DatabaseProviders()));
    }
}
