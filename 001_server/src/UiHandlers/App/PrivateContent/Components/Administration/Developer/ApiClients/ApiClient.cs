/*
 * Builds the UI view of an API client from an ApiClient entity and an optional last-used time.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

public record ApiClientModel(
    string ClientId,
    string Name,
    ApiClientTypeModel Type,
    string[] RedirectUris,
    DateTimeOffset? LastUsedTime)
{
    /// <summary>
    /// The client type goes through ToModel; a null last-used time stays null, otherwise it is
    /// converted with ToUtcDateTimeOffset.
    /// </summary>
    public static ApiClientModel Create(ApiClient client, DateTime? lastUsedUtcTime)
    {
        return new ApiClientModel(
            client.ClientId,
            client.Name,
            client.Type.ToModel(),
            client.RedirectUris.ToArray(),
            lastUsedUtcTime?.ToUtcDateTimeOffset());
    }
}
