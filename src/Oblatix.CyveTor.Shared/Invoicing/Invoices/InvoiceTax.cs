namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// A tax of the invoice tax catalog: its id, name and rate in percent.
/// </summary>
public record InvoiceTax(string Id, string Name, decimal Rate);
