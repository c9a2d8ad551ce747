/*
 * Lists connection actions: redirects, optionally in a new tab, GET, POST, refresh.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public enum ConnectionActionType
{
    Redirect,
    RedirectNewTab,
    Get,
    Post,
    Refresh
}
