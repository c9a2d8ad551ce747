namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// An ISO 4217 currency: its code (EUR), number (978), minor unit digits, English name and symbol.
/// </summary>
public record Currency(string Code, string Number, int DecimalDigits, string EnglishName, string Symbol);
