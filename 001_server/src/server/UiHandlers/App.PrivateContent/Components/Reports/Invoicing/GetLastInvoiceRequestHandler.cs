/*
 * Returns the invoice with the highest Id, mapped to a UI model, but only to callers allowed to
 * access the invoicing report.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

public class GetLastInvoiceRequestHandler(
    InvoiceDatabase invoiceDatabase,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<GetLastInvoiceRequest, GetLastInvoiceResponse>
{
    public async Task<GetLastInvoiceResponse> Handle(GetLastInvoiceRequest request, CancellationToken cancellationToken)
    {
        if (!authorizationTokenAccessor.Token.IsAuthorized(Operation.AccessInvoicingReport))
        {
            // A denied caller gets the same null invoice as an empty database, so the UI cannot
            // tell the two cases apart.
            return new GetLastInvoiceResponse(null);
        }

        // Loads every invoice and picks the largest Id in memory; with no invoices MaxBy yields
        // null.
        var invoice = (await invoiceDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).MaxBy(x => x.Id);
        return new GetLastInvoiceResponse(invoice == null ? null : GetInvoiceModel.Create(invoice));
    }
}
