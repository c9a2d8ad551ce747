/*
 * Typed access to three global settings that share the invoicing prefix. Getters read from a
 * settings snapshot and setters write through a settings writer, each pair using one key constant.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// Reads and writes the invoicing settings: the logo (<c>invoicing.logo</c>), the tax catalog
/// (<c>invoicing.taxes</c>) and the invoice labels (<c>invoicing.translations</c>).
/// </summary>
public static class InvoicingAppSettingsExtensions
{
    /// <summary>
    /// A getter and its setter must use the same constant, or a written value is never read back.
    /// </summary>
    private const string LogoKey = "invoicing.logo";
    private const string TaxesKey = "invoicing.taxes";
    private const string TranslationsKey = "invoicing.translations";

    public static InvoiceLogo? GetInvoicingLogo(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<InvoiceLogo?>(LogoKey);

    /// <summary>
    /// Takes null, so the logo can be cleared, while the tax and translation setters take
    /// non-nullable values.
    /// </summary>
    public static void SetInvoicingLogo(this IGlobalAppSettingsWriter writer, InvoiceLogo? logo) => writer.Update(LogoKey, logo);

    public static InvoiceTax[]? GetInvoiceTaxes(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<InvoiceTax[]?>(TaxesKey);

    public static void SetInvoicingTaxes(this IGlobalAppSettingsWriter writer, InvoiceTax[] taxes) => writer.Update(TaxesKey, taxes);

    public static InvoiceTranslations? GetInvoiceTranslations(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<InvoiceTranslations?>(TranslationsKey);

    public static void SetInvoiceTranslations(this IGlobalAppSettingsWriter writer, InvoiceTranslations translations) => writer.Update(TranslationsKey, translations);
}
