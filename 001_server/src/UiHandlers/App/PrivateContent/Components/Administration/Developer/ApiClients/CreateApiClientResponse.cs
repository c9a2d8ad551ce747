/*
 * Result of creating an API client: the client view plus a secret string.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

public record CreateApiClientResponse(
    ApiClientModel Client,
    string Secret);
