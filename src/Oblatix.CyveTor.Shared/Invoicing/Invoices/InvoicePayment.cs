namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// An amount paid on an invoice, and when.
/// </summary>
public record InvoicePayment(DateTime Date, decimal Amount);
