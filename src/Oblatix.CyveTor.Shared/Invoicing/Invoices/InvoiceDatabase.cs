/*
 * Reads invoices from the document database and registers how an Invoice maps to a document, with
 * the numeric id kept in the document metadata rather than in the body.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// The invoices, as Invoice documents (id: the invoice id from the sequence).
/// </summary>
public class InvoiceDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public async Task<Invoice[]> GetAllAsync(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<Invoice>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Null where no invoice has the id; SingleOrDefaultAsync throws if more than one matches.
    /// </summary>
    public async Task<Invoice?> GetAsync(int id, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<Invoice>(DocumentQuery.All.WithIds(id.ToString(CultureInfo.InvariantCulture)), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// An Id of 0 gives no document id; the Id stays out of the serialized body and is parsed back
    /// from the metadata id with the invariant culture.
    /// </summary>
    void IDocumentDatabase.Configure() => documentDatabase.Configure(DocumentConfiguration.Create<Invoice>()
        .SetDocumentType("Invoice")
        .SetId(i => i.Id == 0 ? null : i.Id)
        .DoNotSerialize(i => i.Id)
        .SetUpdateDocumentMetadata((i, dm) => i with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
}
