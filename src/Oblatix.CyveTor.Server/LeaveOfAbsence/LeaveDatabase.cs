using System.Globalization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leaves, as Leave documents (id from the sequence, owner: the user, index: the leave type, with timestamps).
/// </summary>
public class LeaveDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public Task<int> DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        documentDatabase.DeleteAsync<Leave>(DocumentQuery.All.WithOwner(userId.ToString(CultureInfo.InvariantCulture)), cancellationToken);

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
}
