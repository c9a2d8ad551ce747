namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// The client an invoice is billed to, as it was when the invoice was made.
/// </summary>
public record InvoiceClient(int Id, string Name, string Address);
