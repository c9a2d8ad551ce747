/*
 * Builds relative route strings for one plugin's settings pages, UI API actions and sync reports
 * by putting the plugin name given at construction after a fixed root. An optional id is added as
 * an id query parameter only when it is not null.
 */
using ServerUrls = Oblatix.CyveTor.Shared.ServerUrls;
using UrlMessageType = Oblatix.CyveTor.Shared.UrlMessageType;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public class ConnectionUrls
{
    public static readonly string MyConnections = "private/administration/connections-settings/my-connections";
    public static readonly string ConnectionsConfiguration = "private/administration/connections-settings/connections-configuration";
    public const string UiApiRoot = "ui-api";
    private readonly string _plugin;

    public ConnectionUrls(string plugin)
    {
        _plugin = plugin;
    }

    /// <summary>
    /// With plugin "mail", MyConnectionsForm("edit", "5") gives
    /// private/administration/connections-settings/my-connections/mail/edit?id=5, and without an id
    /// it ends at /edit.
    /// </summary>
    public string MyConnectionsForm(string form, string? id = null)
    {
        return id != null
            ? $"{MyConnections}/{_plugin}/{form}?id={id}"
            : $"{MyConnections}/{_plugin}/{form}";
    }

    public string ConnectionsConfigurationForm(string form, string? id = null)
    {
        return id != null
            ? $"{ConnectionsConfiguration}/{_plugin}/{form}?id={id}"
            : $"{ConnectionsConfiguration}/{_plugin}/{form}";
    }

    public string ApiAction(string action, string? id = null)
    {
        return id != null
            ? $"{UiApiRoot}/{_plugin}/{action}?id={id}"
            : $"{UiApiRoot}/{_plugin}/{action}";
    }

    /// <summary>
    /// Same shape as ApiAction with the action fixed to getoauthuri.
    /// </summary>
    public string OAuthUri(string? id = null)
    {
        return id != null
            ? $"{UiApiRoot}/{_plugin}/getoauthuri?id={id}"
            : $"{UiApiRoot}/{_plugin}/getoauthuri";
    }

    public string EditConfiguration()
    {
        return $"{UiApiRoot}/{_plugin}/editconfiguration";
    }

    /// <summary>
    /// Goes through ApiAction, so with plugin "mail" and id "5" it yields
    /// ui-api/mail/callback?id=5.
    /// </summary>
    public string RedirectUriEndpoint(string? id = null)
    {
        return ApiAction("callback", id);
    }

    /// <summary>
    /// The plugin-reports root is written inline here rather than held in a field.
    /// </summary>
    public string SyncReports(string? id = null)
    {
        return id != null
            ? $"private/administration/plugin-reports/{_plugin}/sync-reports?id={id}"
            : $"private/administration/plugin-reports/{_plugin}/sync-reports";
    }

    /// <summary>
    /// Does not use the plugin name and passes all arguments to the shared ServerUrls.Message.
    /// </summary>
    public string Message(string message, UrlMessageType messageType, string? returnUrl = null)
    {
        return ServerUrls.Message(message, messageType, returnUrl);
    }
}
