namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// What a change does to its entity.
/// </summary>
public enum ChangeType
{
    Create,
    Update,
    Delete
}
