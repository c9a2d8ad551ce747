using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// The invoice with the id; none without an id.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetInvoiceRequest(int? Id) : IRequest<GetInvoiceResponse>;
