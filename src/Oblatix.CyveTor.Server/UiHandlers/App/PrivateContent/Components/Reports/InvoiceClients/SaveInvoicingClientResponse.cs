namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.InvoiceClients;

/// <summary>
/// The saved invoicing client.
/// </summary>
public record SaveInvoicingClientResponse(InvoicingClientModel Client);
