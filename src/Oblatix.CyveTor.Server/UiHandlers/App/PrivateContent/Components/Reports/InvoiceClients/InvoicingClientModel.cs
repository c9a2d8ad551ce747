using Oblatix.CyveTor.Shared.Invoicing;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.InvoiceClients;

/// <summary>
/// An invoicing client as the UI shows it.
/// </summary>
public record InvoicingClientModel(int Id, string Name, string Address, bool IsActive)
{
    public static InvoicingClientModel Create(InvoicingClient client) => new(client.Id, client.Name, client.Address, client.IsActive);
}
