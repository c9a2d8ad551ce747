/*
 * Returns every stored invoice for the reports list. After the reports-content authorization
 * check, it loads all invoices from the invoice database, sorts them newest first by invoice date,
 * and maps each one to a GetInvoiceModel.
 */
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    public class GetInvoicesRequestHandler : IRequestHandler<GetInvoicesRequest, GetInvoicesResponse>
    {
        private readonly InvoiceDatabase _invoiceDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public GetInvoicesRequestHandler(
            InvoiceDatabase invoiceDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _invoiceDatabase = invoiceDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task<GetInvoicesResponse> Handle(GetInvoicesRequest request, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccessReportsContent);

            var invoices = await _invoiceDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            // The sort runs on the fully loaded set, so there is no paging, and the invoice with
            // the latest date becomes element zero. An empty result gives an empty array.
            return new GetInvoicesResponse(
                invoices
                    .OrderByDescending(x => x.InvoiceDate)
                    .Select(GetInvoiceModel.Create)
                    .ToArray());
        }
    }
}
