/*
 * Reports whether a global invoicing logo is configured, after checking that the caller may access
 * the invoicing report. The check uses AssertAuthorized rather than returning an empty response,
 * and the work is synchronous, so the result is wrapped in a completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

public class InvoiceLogoExistsRequestHandler(
    GlobalAppSettings globalAppSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<InvoiceLogoExistsRequest, InvoiceLogoExistsResponse>
{
    public Task<InvoiceLogoExistsResponse> Handle(
        InvoiceLogoExistsRequest request,
        CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccessInvoicingReport);

        // Only a null logo counts as missing.
        var logo = globalAppSettings.GetSnapshot().GetInvoicingLogo();
        return Task.FromResult(new InvoiceLogoExistsResponse(logo != null));
    }
}
