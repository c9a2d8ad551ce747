/*
 * Defines the stored favorite-link settings and answers read requests for one link list by type,
 * turning missing settings or missing lists into empty arrays.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

/// <summary>
/// Each list may be null, which means no links are stored for that type.
/// </summary>
public record FavoriteLinksSettings(string[]? Administration = null, string[]? Reports = null)
{
    /// <summary>
    /// Stands in for settings that have never been stored, so the read path always has an object to
    /// select from.
    /// </summary>
    public static readonly FavoriteLinksSettings Empty = new();
}

[UiRequest(UiRequestAccess.Administration)]
public record GetFavoriteLinksRequest(FavoriteLinkType Type) : IRequest<GetFavoriteLinksResponse>;

public record GetFavoriteLinksResponse(string[] FavoriteLinks)
{
    public static GetFavoriteLinksResponse CreateFromSettings(
        FavoriteLinksSettings settings,
        FavoriteLinkType type)
    {
        // Administration picks its own list and any other type falls back to Reports. A null list
        // becomes an empty array, so the response never carries null.
        var links = type switch
        {
            FavoriteLinkType.Administration => settings.Administration ?? [],
            _ => settings.Reports ?? [],
        };
        return new GetFavoriteLinksResponse(links);
    }
}

public class GetFavoriteLinksRequestHandler(GlobalAppSettings globalAppSettings)
    : IRequestHandler<GetFavoriteLinksRequest, GetFavoriteLinksResponse>
{
    public Task<GetFavoriteLinksResponse> Handle(GetFavoriteLinksRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(
            GetFavoriteLinksResponse.CreateFromSettings(
                globalAppSettings.GetSnapshot().GetFavoriteLinks() ?? FavoriteLinksSettings.Empty,
                request.Type));
}
