using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.InvoiceClients;

/// <summary>
/// Saves an invoicing client: a new one without an id (or with 0), else the one with the id.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record SaveInvoicingClientRequest(int? Id, string ClientName, string Address) : IRequest<SaveInvoicingClientResponse>;
