/*
 * Parameterless mediator request for the full invoice list, open to authenticated UI callers.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    [UiRequest(UiRequestAccess.Authenticated)]
    public record GetInvoicesRequest() : IRequest<GetInvoicesResponse>;
}
