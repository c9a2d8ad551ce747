namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// One entry of a timeline's change log: an entity (folder, group, group list, activity …) created, updated or
/// deleted. <see cref="ChangeId"/>, <see cref="CreatedUtcTime"/> and <see cref="CreatedBy"/> are set when the change
/// is stored; <see cref="CreatedBy"/> is null where the timeline's owner made it.
/// </summary>
public record Change(string EntityTypeName, int EntityId, ChangeType Type, EntityValues? Values)
{
    public RandomSequence? ChangeId { get; init; }
    public DateTime? CreatedUtcTime { get; init; }
    public CreatedByStamp? CreatedBy { get; init; }
}
