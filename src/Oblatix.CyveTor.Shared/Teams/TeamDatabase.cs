/*
 * Stores teams through a caching document database that Configure sets up, which must run before
 * any other call. Ids and timestamps live only in the document metadata and are copied back into
 * each loaded or saved Team. Each save builds the next timestamp from the team's current one.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// The teams, as Team documents (id: the team id from the sequence), kept in memory between reads. A save with a
/// stale <see cref="Team.Timestamp"/> is refused.
/// </summary>
public class TeamDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : IDocumentDatabase
{
    /// <summary>
    /// Assigned in Configure; until then every call fails on null.
    /// </summary>
    private DocumentDatabaseWithCaching<Team, int, Team> _documentDatabase = null!;

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default) => _documentDatabase.GetAllAsync(cancellationToken);

    public Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken = default) => _documentDatabase.GetSingleAsync(teamId, cancellationToken);

    /// <summary>
    /// Creates the team where its id is 0, else updates it; gives the saved team.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default) =>
        team.TeamId == 0
            ? _documentDatabase.CreateAsync(team, cancellationToken)
            : _documentDatabase.UpdateAsync(team, cancellationToken);

    /// <summary>
    /// Deleting a team that does not exist does nothing.
    /// </summary>
    public async Task DeleteAsync(int teamId, CancellationToken cancellationToken)
    {
        var team = await GetAsync(teamId, cancellationToken).ConfigureAwait(false);
        if (team != null)
        {
            await _documentDatabase.DeleteAsync(team, cancellationToken).ConfigureAwait(false);
        }
    }

    void IDocumentDatabase.Configure()
    {
        // TeamId 0 gives no id, leaving the store to assign one. The timestamp is a fresh sequence
        // on the first save, else the one after the team's current timestamp, so a save from an
        // older copy carries a stale timestamp.
        var configuration = DocumentConfiguration.Create<Team>()
            .SetDocumentType("Team")
            .SetId(t => t.TeamId == 0 ? null : t.TeamId)
            .DoNotSerialize(t => t.TeamId)
            .SetComputedTimestamp(t => t.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
            .DoNotSerialize(t => t.Timestamp)
            .SetUpdateDocumentMetadata((t, dm) => t with
            {
                TeamId = int.Parse(dm.Id, CultureInfo.InvariantCulture),
                Timestamp = RandomSequence.Parse(dm.Timestamp!)
            });
        // Ids map between int and their invariant-culture strings, and the Team itself serves as
        // both stored and cached value.
        _documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<Team, int, Team>(
            configuration,
            t => t,
            id => int.Parse(id, CultureInfo.InvariantCulture),
            t => t,
            id => id.ToString(CultureInfo.InvariantCulture),
            t => t.TeamId,
            t => t.Timestamp!,
            _ => default,
            TimeSpan.FromMinutes(1)));
    }
}
