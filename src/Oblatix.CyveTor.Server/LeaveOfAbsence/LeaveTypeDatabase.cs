using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leave types of the current tenant, as LeaveType documents (id from the sequence).
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) : IDocumentDatabase
{
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.CategoriesAdministration);
        await documentDatabase.DeleteAsync<LeaveType>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
    }

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<LeaveType>()
            .SetDocumentType("LeaveType")
            .SetId(t => t.Id == 0 ? null : t.Id)
            .DoNotSerialize(t => t.Id)
            .SetUpdateDocumentMetadata((t, dm) => t with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
    }
}
