namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// The labels printed on invoices in place of the translated defaults (<c>invoicing.*</c> translation keys).
/// </summary>
public record InvoiceTranslations(
    string From,
    string BillTo,
    string InvoiceNumber,
    string Reference,
    string InvoiceDate,
    string DueDate,
    string Discount,
    string Description,
    string TaxName,
    string Quantity,
    string Rate,
    string Amount,
    string Subtotal,
    string TotalBeforeTax,
    string Total,
    string Notes);
