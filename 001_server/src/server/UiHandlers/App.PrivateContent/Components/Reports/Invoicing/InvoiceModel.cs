/*
 * UI records for invoice clients, currencies, line items, taxes and payments. Each record has a
 * static Create that builds it from the matching invoicing domain object, so handlers can return
 * plain records to the UI.
 */
using System;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Ui;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

public record InvoiceClientModel(int Id, string Name, string Address)
{
    public static InvoiceClientModel Create(InvoiceClient client) => new(client.Id, client.Name, client.Address);
}

public record InvoiceCurrencyModel(string Code, string Number, int DecimalDigits, string EnglishName, string Symbol)
{
    public static InvoiceCurrencyModel Create(Currency currency) =>
        new(currency.Code, currency.Number, currency.DecimalDigits, currency.EnglishName, currency.Symbol);
}

public record InvoiceItemModel(string Name, decimal Quantity, decimal Rate, string? Notes, InvoiceTaxModel[] Taxes)
{
    /// <summary>
    /// A null tax list becomes an empty array, so Taxes is never null. Each tax is mapped through
    /// InvoiceTaxModel.Create, and the items keep their original order.
    /// </summary>
    public static InvoiceItemModel Create(InvoiceItem item) => new(
        item.Name,
        item.Quantity,
        item.Rate,
        item.Notes,
        item.Taxes?.Select(InvoiceTaxModel.Create).ToArray() ?? []);
}

public record InvoiceTaxModel(string Id, string Name, decimal Rate)
{
    public static InvoiceTaxModel Create(InvoiceTax tax) => new(tax.Id, tax.Name, tax.Rate);
}

public record InvoicePaymentModel(DateTime Date, decimal Amount)
{
    public static InvoicePaymentModel Create(InvoicePayment payment) => new(payment.Date, payment.Amount);
}
