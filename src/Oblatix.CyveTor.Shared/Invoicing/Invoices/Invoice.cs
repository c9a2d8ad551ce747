namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// An invoice: its number and reference, dates, sender and client, currency, items, discount in percent, notes and
/// the payments made on it. <see cref="Id"/> is given by the database.
/// </summary>
public record Invoice(
    int Id,
    string InvoiceNumber,
    string? Reference,
    DateTime InvoiceDate,
    DateTime? DueDate,
    string? From,
    InvoiceClient? Client,
    Currency? Currency,
    bool CurrencySignPositionRight,
    InvoiceItem[] Items,
    decimal? Discount,
    string? Notes,
    InvoicePayment[]? Payments);
