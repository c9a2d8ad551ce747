/*
 * Administration-tagged request to create an API client from a name, type and redirect URIs,
 * answered by CreateApiClientResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

[UiRequest(UiRequestAccess.Administration)]
public record CreateApiClientRequest(
    string ClientName,
    ApiClientTypeModel Type,
    string[] RedirectUris)
    : IRequest<CreateApiClientResponse>;
