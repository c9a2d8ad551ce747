using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The user's favourite links (setting <c>favoriteLinks</c>), of the administration and of the reports.
/// </summary>
public static class FavoriteLinksSettingsExtensions
{
    public static FavoriteLinksSettings? GetFavoriteLinks(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<FavoriteLinksSettings?>("favoriteLinks");

    public static string[] GetFavoriteLinksReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<string>("favoriteLinks.reports");

    public static void SetFavoriteLinksReports(this IGlobalAppSettingsWriter writer, string[] links) => writer.Update("favoriteLinks.reports", links);
}
