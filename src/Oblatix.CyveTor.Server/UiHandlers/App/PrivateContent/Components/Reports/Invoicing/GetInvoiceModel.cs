/*
 * Maps an invoice to the record the UI shows. Client and currency are converted only when present,
 * and each item and payment goes through its own model's Create.
 */
using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// An invoice as the UI shows it.
/// </summary>
public record GetInvoiceModel(int Id, string InvoiceNumber, string? Reference, DateTime InvoiceDate, DateTime? DueDate, string? From,
    InvoiceClientModel? Client, InvoiceCurrencyModel? Currency, bool CurrencySignPositionRight, InvoiceItemModel[] Items, decimal? Discount,
    string? Notes, InvoicePaymentModel[] Payments)
{
    /// <summary>
    /// Items are mapped directly, while null Payments become an empty array.
    /// </summary>
    public static GetInvoiceModel Create(Invoice invoice) => new(invoice.Id, invoice.InvoiceNumber, invoice.Reference, invoice.InvoiceDate,
        invoice.DueDate, invoice.From, invoice.Client == null ? null : InvoiceClientModel.Create(invoice.Client),
        invoice.Currency == null ? null : InvoiceCurrencyModel.Create(invoice.Currency), invoice.CurrencySignPositionRight,
        invoice.Items.Select(InvoiceItemModel.Create).ToArray(), invoice.Discount, invoice.Notes,
        invoice.Payments?.Select(InvoicePaymentModel.Create).ToArray() ?? []);
}
