/*
 * Lists API client kinds as web or native, Web being zero.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

public enum ApiClientTypeModel
{
    Web,
    Native
}
