/*
 * Declares building the configuration summary view model asynchronously.
 */
namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public interface IConfigSummary
{
    Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken = default);
}
