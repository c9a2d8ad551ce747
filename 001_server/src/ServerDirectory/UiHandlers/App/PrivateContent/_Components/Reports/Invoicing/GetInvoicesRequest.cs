using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    [UiRequest(UiRequestAccess.AuthenticatedUser)]
    public record GetInvoicesRequest() : IRequest<GetInvoicesResponse>;
}
