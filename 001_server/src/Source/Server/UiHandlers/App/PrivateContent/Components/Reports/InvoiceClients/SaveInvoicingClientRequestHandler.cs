/*
 * Saves an invoicing client. After a permission check, it either creates a new client or loads the
 * stored one and updates it, then saves and returns the saved result as a model.
 */
using Oblatix.CyveTor.Shared.Invoicing;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.InvoiceClients;

public class SaveInvoicingClientRequestHandler : IRequestHandler<SaveInvoicingClientRequest, SaveInvoicingClientResponse> {
    private readonly InvoicingClientDatabase _invoicingClientDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveInvoicingClientRequestHandler(InvoicingClientDatabase invoicingClientDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) {
        _invoicingClientDatabase = invoicingClientDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<SaveInvoicingClientResponse> Handle(SaveInvoicingClientRequest request, CancellationToken cancellationToken) {
        // Runs before any database access, so an unauthorized caller fails without reading or
        // writing anything.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditInvoicingClients);

        InvoicingClient invoicingClient;
        // A missing id and an id of 0 both mean a new client; any other id is loaded and updated.
        if(request.Id is 0 or null) {
            invoicingClient = InvoicingClient.CreateNew(request.ClientName, request.Address, true);
        } else {
            var existing = await _invoicingClientDatabase.GetAsync(request.Id.Value, cancellationToken).ConfigureAwait(false);
            invoicingClient = existing.Update(request.ClientName, request.Address, true);
        }

        // The response model is built from what SaveAsync returns, not from the request values.
        var saved = await _invoicingClientDatabase.SaveAsync(invoicingClient, cancellationToken).ConfigureAwait(false);
        return new SaveInvoicingClientResponse(InvoicingClientModel.Create(saved));
    }
}
