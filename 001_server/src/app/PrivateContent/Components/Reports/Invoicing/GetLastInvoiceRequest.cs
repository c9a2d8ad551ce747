/*
 * Declares the request and response for fetching the last invoice; its Invoice may be null.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

public record GetLastInvoiceResponse(GetInvoiceModel? Invoice);

[UiRequest(UiRequestAccess.Authenticated)]
public record GetLastInvoiceRequest : IRequest<GetLastInvoiceResponse>;
