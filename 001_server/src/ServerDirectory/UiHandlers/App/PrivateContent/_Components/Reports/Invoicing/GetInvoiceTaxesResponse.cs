/*
 * Invoice tax models for the UI, empty rather than null when none are set.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Invoicing
{
    public record GetInvoiceTaxesResponse(InvoiceTaxModel[] Taxes);
}
