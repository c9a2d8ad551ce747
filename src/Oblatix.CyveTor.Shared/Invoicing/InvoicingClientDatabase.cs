using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Invoicing;

/// <summary>
/// The invoicing clients, as InvoicingClient documents (id: the client id from the sequence).
/// </summary>
public class InvoicingClientDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    /// <summary>
    /// The client; throws <see cref="NotFoundException"/> where there is none with the id.
    /// </summary>
    public async Task<InvoicingClient> GetAsync(int id, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<InvoicingClient>(DocumentQuery.All.WithIds(id.ToString(CultureInfo.InvariantCulture)), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false)
        ?? throw new NotFoundException($"There is no invoicing client {id}.");

    /// <summary>
    /// Creates the client where its id is 0, else updates it; gives the saved client.
    /// </summary>
    public Task<InvoicingClient> SaveAsync(InvoicingClient client, CancellationToken cancellationToken) =>
        client.Id == 0
            ? documentDatabase.CreateAsync(client, cancellationToken)
            : documentDatabase.UpdateAsync(client, cancellationToken);

    void IDocumentDatabase.Configure() => documentDatabase.Configure(DocumentConfiguration.Create<InvoicingClient>()
        .SetDocumentType("InvoicingClient")
        .SetId(c => c.Id == 0 ? null : c.Id)
        .DoNotSerialize(c => c.Id)
        .SetUpdateDocumentMetadata((c, dm) => c with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
}
