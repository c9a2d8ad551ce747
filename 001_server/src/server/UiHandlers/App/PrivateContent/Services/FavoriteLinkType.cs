/*
 * Lists favorite link kinds: administration or reports, Administration being zero.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

public enum FavoriteLinkType
{
    Administration,
    Reports
}
