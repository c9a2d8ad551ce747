using System.Data;
using System.Globalization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leaves, as Leave documents (id from the sequence, owner: the user, index: the leave type, with timestamps).
/// </summary>
public class LeaveDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<Leave>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken) =>
        await documentDatabase.GetAsync<Leave>(DocumentQuery.All.WithIds(Format(id)), cancellationToken).SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Writes the leave over the stored one, which must still have the leave's timestamp.
    /// </summary>
    public Task<Leave> UpdateAsync(Leave leave, CancellationToken cancellationToken) => documentDatabase.UpdateAsync(leave, cancellationToken);

    /// <summary>
    /// Deletes the leave, which must still have the leave's timestamp.
    /// </summary>
    public async Task DeleteAsync(Leave leave, CancellationToken cancellationToken)
    {
        if (await documentDatabase.DeleteAsync<Leave>(DocumentQuery.All.WithIds(Format(leave.Id)).WithTimestamp(leave.Timestamp), cancellationToken)
                .ConfigureAwait(false) == 0)
        {
            throw new DBConcurrencyException($"The leave {leave.Id} was changed or removed meanwhile.");
        }
    }

    public Task<int> DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync<Leave>(DocumentQuery.All.WithOwner(Format(userId)), cancellationToken);

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<Leave>()
            .SetDocumentType("Leave")
            .SetId(l => l.Id == 0 ? null : l.Id)
            .SetOwner(l => l.UserId)
            .SetIndex(l => l.LeaveTypeId)
            .DoNotSerialize(l => l.Id)
            .SetComputedTimestamp(l => l.Timestamp, t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(l => l.Timestamp)
            .SetUpdateDocumentMetadata((l, dm) => l with { Id = int.Parse(dm.Id, CultureInfo.InvariantCulture), Timestamp = dm.Timestamp }));
    }

    private static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);
}
