/*
 * Answers a single-invoice request. It first checks the caller's token for reports-content access,
 * then looks the invoice up by id in the invoice database and wraps the mapped model, or null, in
 * the response.
 */
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    public class GetInvoiceRequestHandler : IRequestHandler<GetInvoiceRequest, GetInvoiceResponse>
    {
        private readonly InvoiceDatabase _invoiceDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public GetInvoiceRequestHandler(
            InvoiceDatabase invoiceDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _invoiceDatabase = invoiceDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task<GetInvoiceResponse> Handle(GetInvoiceRequest request, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccessReportsContent);

            // A request without an id returns a null invoice and never touches the database.
            if (!request.Id.HasValue)
            {
                return new GetInvoiceResponse(null);
            }

            var invoice = await _invoiceDatabase.GetAsync(request.Id.Value, cancellationToken).ConfigureAwait(false);

            // An id with no stored invoice also gives a null model rather than an error, so the
            // caller sees both cases the same way.
            return new GetInvoiceResponse(invoice == null ? null : GetInvoiceModel.Create(invoice));
        }
    }
}
