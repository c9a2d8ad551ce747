namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// A line of an invoice: what is billed, the quantity (e.g. hours) at the rate, notes and the taxes applied.
/// </summary>
public record InvoiceItem(string Name, decimal Quantity, decimal Rate, string? Notes, InvoiceTax[]? Taxes);
