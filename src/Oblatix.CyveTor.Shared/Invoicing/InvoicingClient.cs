namespace Oblatix.CyveTor.Shared.Invoicing;

/// <summary>
/// A client that invoices are billed to: name, address and whether it is offered for new invoices. <see cref="Id"/>
/// is 0 until the client is first saved.
/// </summary>
public record InvoicingClient(int Id, string Name, string Address, bool IsActive)
{
    public static InvoicingClient CreateNew(string name, string address, bool isActive) => new(0, name, address, isActive);

    public InvoicingClient Update(string name, string address, bool isActive) => this with { Name = name, Address = address, IsActive = isActive };
}
