/*
 * Handles an administration-access request that adds a URL to, or removes it from, the stored
 * favorite report links. It reads the current list from a settings snapshot, builds a new array
 * from it, and writes that array back through a settings updater that it then commits.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

[UiRequest(UiRequestAccess.Administration)]
public record AddOrRemoveFavoriteLinkRequest(string Url, bool Add, FavoriteLinkType Type) : IRequest<Unit>;

public class AddOrRemoveFavoriteLinkRequestHandler(GlobalAppSettings globalAppSettings)
    : IRequestHandler<AddOrRemoveFavoriteLinkRequest, Unit>
{
    public async Task<Unit> Handle(AddOrRemoveFavoriteLinkRequest request, CancellationToken cancellationToken)
    {
        if (request.Type == FavoriteLinkType.Administration)
        {
            throw new InvalidEnumArgumentException("Administration doesn't support favorite links");
        }

        // Administration is rejected above, so every type that gets here is stored in the reports
        // list.
        var links = globalAppSettings.GetSnapshot().GetFavoriteLinksReports();

        // Adding appends without checking for duplicates, so the same URL can appear twice;
        // removing drops every equal entry, e.g. [a, b, a] minus a gives [b].
        links = request.Add
            ? [..links, request.Url]
            : [..links.Where(l => l != request.Url)];

        using var updater = await globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        updater.SetFavoriteLinksReports(links);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
