/*
 * Reads and deletes the tenant's LeaveType documents and sets how they map to stored documents.
 * GetAnnualLeaveType looks through all types for the one marked as annual leave and creates it
 * when there is none. The mapping in Configure lets Id 0 mean "no id yet", so the database picks
 * one. The stored id lives only in the document metadata and is parsed back into the record.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leave types of the current tenant, as LeaveType documents (id from the sequence). The built-in annual leave
/// type is stored when it is first asked for.
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) : IDocumentDatabase
{
    private const string AnnualLeaveColor = "#4CAF50";

    public async Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<LeaveType>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The id is formatted with the invariant culture, the same way Configure parses it back, so
    /// the two string forms agree. The result is null when no document has that id.
    /// </summary>
    public async Task<LeaveType?> GetAsync(int id, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<LeaveType>(DocumentQuery.All.WithIds(id.ToString(CultureInfo.InvariantCulture)), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Loads every leave type and searches them in memory. The new type is created with Id 0, which
    /// Configure turns into no id so that the database assigns one.
    /// </summary>
    public async Task<LeaveType> GetAnnualLeaveType(CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(t => t.SpecialType == SpecialLeaveType.AnnualLeave)
        ?? await documentDatabase.CreateAsync(new LeaveType(0, "Annual leave", null, AnnualLeaveColor, SpecialLeaveType.AnnualLeave), cancellationToken)
            .ConfigureAwait(false);

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Only deletion checks for CategoriesAdministration; the read methods here check nothing.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.CategoriesAdministration);
        await documentDatabase.DeleteAsync<LeaveType>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
    }

    void IDocumentDatabase.Configure()
    {
        // Because Id is not serialized, the metadata id is the only copy of it.
        // SetUpdateDocumentMetadata parses that id back into the record, and int.Parse throws on
        // an id that is not a whole number.
        documentDatabase.Configure(DocumentConfiguration.Create<LeaveType>()
            .SetDocumentType("LeaveType")
            .SetId(t => t.Id == 0 ? null : t.Id)
            .DoNotSerialize(t => t.Id)
            .SetUpdateDocumentMetadata((t, dm) => t with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture) }));
    }
}
