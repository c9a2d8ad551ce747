using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timelines, as Timeline documents (id: the timeline key; owner: the owner's user id).
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase, ILogger<TimelineService> logger) : ITimelineService, IDocumentDatabase
{
    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        await documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, CreatedByStamp? deletedBy, CancellationToken cancellationToken = default)
    {
        if (await documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false) > 0)
        {
            logger.LogInformation("Timeline {TimelineKey} deleted by {DeletedBy}, reason: {Reason}", timelineKey,
                deletedBy == null ? "the server" : $"{deletedBy.Name} ({deletedBy.Id})", reason);
        }
    }

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey)
            .SetOwner(t => t.OwnerId));
    }
}
