/*
 * Both public methods assert the UserAdministration right before they touch the store. Configure
 * tells the document database how to map AnnualLeave records, and the id is kept by the store
 * rather than in the document body.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave allowances, as AnnualLeave documents (id from the sequence, owner: the user); user
/// administration only.
/// </summary>
public class AnnualLeaveDatabase(DocumentDatabase documentDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) : IDocumentDatabase
{
    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.UserAdministration);
        return await documentDatabase.GetAsync<AnnualLeave>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.UserAdministration);
        await documentDatabase.DeleteAsync<AnnualLeave>(DocumentQuery.All.WithIds(Format(id)), cancellationToken).ConfigureAwait(false);
    }

    void IDocumentDatabase.Configure()
    {
        // An Id of 0 maps to no id, so the store assigns one. The id is left out of the serialized
        // body and is put back from the document metadata, parsed with the invariant culture.
        documentDatabase.Configure(DocumentConfiguration.Create<AnnualLeave>()
            .SetDocumentType("AnnualLeave")
            .SetId(a => a.Id == 0 ? null : a.Id)
            .SetOwner(a => a.UserId)
            .DoNotSerialize(a => a.Id)
            .SetUpdateDocumentMetadata((a, dm) => a with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
    }

    /// <summary>
    /// Invariant formatting keeps culture-specific digits or separators out of the id string, so it
    /// matches the ids the store holds.
    /// </summary>
    private static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);
}
