/*
 * Returns the configured invoice taxes. After the reports-content authorization check, it reads a
 * snapshot of the global app settings and maps each tax to an InvoiceTaxModel, without any
 * database call.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    public class GetInvoiceTaxesRequestHandler : IRequestHandler<GetInvoiceTaxesRequest, GetInvoiceTaxesResponse>
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public GetInvoiceTaxesRequestHandler(
            GlobalAppSettings globalAppSettings,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _globalAppSettings = globalAppSettings;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        /// <summary>
        /// Nothing is awaited here, so the method is not async and wraps its result with
        /// Task.FromResult.
        /// </summary>
        public Task<GetInvoiceTaxesResponse> Handle(GetInvoiceTaxesRequest request, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AccessReportsContent);

            var taxes = _globalAppSettings.GetSnapshot().GetInvoiceTaxes();

            // A null tax list from the settings becomes an empty array, so the response's Taxes is
            // never null.
            return Task.FromResult(new GetInvoiceTaxesResponse(
                taxes?
                    .Select(InvoiceTaxModel.Create)
                    .ToArray()
                ?? Array.Empty<InvoiceTaxModel>()));
        }
    }
}
