namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing;

/// <summary>
/// A tax of the catalog to save; a new one has no id yet.
/// </summary>
public record SaveInvoiceTaxModel(string? Id, string Name, decimal Rate);
