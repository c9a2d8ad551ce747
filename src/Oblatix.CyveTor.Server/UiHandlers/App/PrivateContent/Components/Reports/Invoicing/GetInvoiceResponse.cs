namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// The invoice, where there is one.
/// </summary>
public record GetInvoiceResponse(GetInvoiceModel? Invoice);
