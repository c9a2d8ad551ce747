/*
 * Parameterless UI request whose answer is a GetActiveDirectoryDomainsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest]
public record GetActiveDirectoryDomainsRequest : IRequest<GetActiveDirectoryDomainsResponse>;
