using System.Collections.Immutable;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

/// <summary>
/// The entities of a timeline's public change log as of a change: each entity's values with all its changes
/// applied, deleted entities left out, and when each was created. Applying further changes gives a new index.
/// </summary>
public sealed class ChangeLogIndex
{
    private readonly ImmutableDictionary<(string EntityTypeName, int EntityId), EntityValues> _entities;
    private readonly ImmutableDictionary<(string EntityTypeName, int EntityId), DateTime> _createdUtcTimes;
    private readonly ImmutableDictionary<string, int> _highestEntityIds;

    private ChangeLogIndex(string publishKey, RandomSequence lastChangeId, ImmutableDictionary<(string, int), EntityValues> entities,
        ImmutableDictionary<(string, int), DateTime> createdUtcTimes, ImmutableDictionary<string, int> highestEntityIds)
    {
        PublishKey = publishKey;
        LastChangeId = lastChangeId;
        _entities = entities;
        _createdUtcTimes = createdUtcTimes;
        _highestEntityIds = highestEntityIds;
    }

    public string PublishKey { get; }

    public RandomSequence LastChangeId { get; }

    /// <summary>
    /// The index of a change log without changes, starting at the log's first id.
    /// </summary>
    public static ChangeLogIndex CreateEmpty(Timeline timeline)
    {
        var changeLog = timeline.PublicChangeLog ?? throw new TimelineNotFoundException(timeline.TimelineKey);
        return new ChangeLogIndex(timeline.PublishKey, changeLog.GetChangeId(0), ImmutableDictionary<(string, int), EntityValues>.Empty,
            ImmutableDictionary<(string, int), DateTime>.Empty, ImmutableDictionary<string, int>.Empty);
    }

    public ChangeLogIndex Apply(IReadOnlyCollection<Change> changes)
    {
        var entities = _entities.ToBuilder();
        var createdUtcTimes = _createdUtcTimes.ToBuilder();
        var highestEntityIds = _highestEntityIds.ToBuilder();
        foreach (var change in changes)
        {
            var key = (change.EntityTypeName, change.EntityId);
            highestEntityIds[change.EntityTypeName] = Math.Max(highestEntityIds.GetValueOrDefault(change.EntityTypeName), change.EntityId);
            if (change.Type == ChangeType.Delete)
            {
                entities.Remove(key);
                createdUtcTimes.Remove(key);
            }
            else
            {
                entities[key] = (change.Values ?? EntityValues.CreateNonNullValues()).ApplyTo(change.Type == ChangeType.Update ? entities.GetValueOrDefault(key) : null);
                if (change.Type == ChangeType.Create && change.CreatedUtcTime is { } createdUtcTime)
                {
                    createdUtcTimes[key] = createdUtcTime;
                }
            }
        }

        return new ChangeLogIndex(PublishKey, changes.LastOrDefault()?.ChangeId ?? LastChangeId, entities.ToImmutable(), createdUtcTimes.ToImmutable(),
            highestEntityIds.ToImmutable());
    }

    public EntityValues? Get(string entityTypeName, int entityId) => _entities.GetValueOrDefault((entityTypeName, entityId));

    public DateTime? GetCreatedUtcTime(string entityTypeName, int entityId) =>
        _createdUtcTimes.TryGetValue((entityTypeName, entityId), out var createdUtcTime) ? createdUtcTime : null;

    public IEnumerable<(int EntityId, EntityValues Values)> GetEntities(string entityTypeName) =>
        _entities.Where(e => e.Key.EntityTypeName == entityTypeName).Select(e => (e.Key.EntityId, e.Value));

    /// <summary>
    /// The id a new entity of the type gets: one more than the highest so far, deleted entities included.
    /// </summary>
    public int GetNextEntityId(string entityTypeName) => _highestEntityIds.GetValueOrDefault(entityTypeName) + 1;
}
