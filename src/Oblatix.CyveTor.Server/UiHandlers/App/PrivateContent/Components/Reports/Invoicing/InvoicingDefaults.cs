using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// What new invoices start with: the hourly rate, where the currency sign goes and the currency.
/// </summary>
public record InvoicingDefaults(int? Rate, bool? CurrencySignPositionRight, Currency? Currency);
