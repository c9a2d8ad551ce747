namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The state of a timeline's public change log: the id of its last change and how many it has. Change ids step by
/// one from a random start, so the id of change n (1, 2 …) is the start plus n.
/// </summary>
public record TimelineChangeLog(RandomSequence LastChangeId, long ChangeCount)
{
    public static TimelineChangeLog CreateNew() => new(RandomSequence.CreateNew(), 0);

    /// <summary>
    /// The number of the change with the id (0 for the starting id), or null where the log has no such id.
    /// </summary>
    public long? GetChangeNumber(RandomSequence changeId)
    {
        var back = unchecked(LastChangeId.Value - changeId.Value);
        return back <= (ulong)ChangeCount ? ChangeCount - (long)back : null;
    }

    public RandomSequence GetChangeId(long changeNumber) => new(unchecked(LastChangeId.Value - (ulong)(ChangeCount - changeNumber)));
}
